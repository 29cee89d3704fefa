/*
 * Builds a notebook's avatar. It is a plain dot when AppState has no image for the notebook.
 * Otherwise the image sits in a round, bordered frame of the given size. Images with an aspect
 * ratio above 1.2 are fitted whole, inset on a lightly tinted brand-colour background. All others
 * fill the circle and are cropped.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Lanbelix.Core;
using Lanbelix.Core.Model;
using Lanbelix.Core.Store;

namespace WelsaTor.Views;

/// Avatarbild einer Rubrik: rund gefüllt – oder, wenn das Bild querformatig ist, ganz eingepasst auf getöntem Grund.
public static class NotebookAvatarView
{
    public static Control Build(AppState state, Notebook notebook, double size = 18, IBrush dotColor = null)
    {
        if (state.NotebookAvatarImage(notebook) is not { } image)
            return Ui.Dot(dotColor ?? new SolidColorBrush(state.Theme.BrandColor(notebook.ColorHex)), size);

        var wide = NotebookAvatar.AspectRatio(image) > 1.2;
        var picture = new Image
        {
            Source = image,
            Stretch = wide ? Stretch.Uniform : Stretch.UniformToFill,
            Margin = new Thickness(wide ? size * 0.14 : 0),
        };
        var border = new Border
        {
            Child = picture,
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            ClipToBounds = true,
            Background = wide ? new SolidColorBrush(state.Theme.BrandColor(notebook.ColorHex), 0.18) : Brushes.Transparent,
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("B.Border"));
        return border;
    }
}
