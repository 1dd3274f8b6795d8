/*
 * An InvalidOperationException that takes no arguments and has a fixed message.
 */
namespace Mibevan.Core.Services;

public sealed class TranslationEditsReplacementRequiredException() : InvalidOperationException("元文が変わったため、編集済みの翻訳ブロックを置き換える必要があります。");
