using Lanbelix.Core.Model;

namespace WelsaTor.Views;

/// Ein Bereich im Navigator: Ansicht, Symbolname, Beschriftung.
public sealed record NavigatorTarget(AppViewKind View, string Icon, string Label);
