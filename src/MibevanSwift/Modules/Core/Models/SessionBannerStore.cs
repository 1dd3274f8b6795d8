/*
 * Keeps at most one banner per session in memory; a null session id maps to Guid.Empty and so
 * shares that key's slot.
 */
namespace Mibevan.Core.Models;

public sealed record SessionBanner(string Message, SessionBannerKind Kind);

public sealed class SessionBannerStore {
    private readonly Dictionary<Guid, SessionBanner> values = new();

    public SessionBanner? Get(Guid? sessionId) {
        return values.GetValueOrDefault(sessionId ?? Guid.Empty);
    }

    public void Show(
        Guid? sessionId,
        string message,
        SessionBannerKind kind)
    {
        // Blank or whitespace-only messages are ignored and leave any existing banner in place.
        if (!string.IsNullOrWhiteSpace(message)) {
            values[sessionId ?? Guid.Empty] = new SessionBanner(message, kind);
        }
    }

    public void Dismiss(Guid? sessionId) {
        values.Remove(sessionId ?? Guid.Empty);
    }

    public void Clear() {
        values.Clear();
    }
}
