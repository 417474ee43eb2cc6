// Shared timing of the ad network stand-ins (ad services: plain stand-ins). Each answers on the UI
// thread after a short delay, and a shown ad plays for a short time before it ends by itself.
using System;

namespace Stubs
{
    internal static class AdNetwork
    {
        internal static readonly TimeSpan AnswerDelay = TimeSpan.FromMilliseconds(100);
        internal static readonly TimeSpan PlayTime = TimeSpan.FromMilliseconds(400);

        /// <summary>A request carries the ids it needs when none of them is empty.</summary>
        internal static bool HasIds(params string[] ids) => Array.TrueForAll(ids, id => !string.IsNullOrEmpty(id));
    }
}
