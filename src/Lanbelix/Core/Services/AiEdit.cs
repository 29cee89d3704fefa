using Lanbelix.Core.Store;
using Lanbelix.Core.Sync;

namespace Lanbelix.Core.Services;

/// <summary>KI-Bearbeitung eines Textes mit dem Anthropic-Schlüssel aus dem Fundus.</summary>
public static class AiEdit
{
    public const string KeyMeta = "anthropic_key";

    private const string System =
        "You edit Markdown text as instructed. Answer with the edited text only, without comments or code fences.";

    public static bool HasKey(Database db) => db.Meta(KeyMeta) is { Length: > 0 };

    public static Task<string> Run(Database db, string instruction, string source) =>
        AnthropicClient.Complete(db.Meta(KeyMeta) ?? "", System, "Instruction:\n" + instruction + "\n\nText:\n" + source);
}
