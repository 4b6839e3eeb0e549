/*
 * Static slots for shared instances; Concurrent's constructor fills concurrent.
 */
using DentrixDesktop.Model;

namespace Selnevik.Model
{
    internal class MessageBroadcast
    {
        public static Refresher refresher;
        public static Concurrent concurrent;
    }
}
