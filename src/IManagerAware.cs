/*
 * Declares a readable and writable Manager property that implementing types must provide.
 */
using static obbeto.NativeMethods;

namespace obbeto
{
    public interface IManagerAware
    {
        ValriFenResourceManager_UsingClauseRequired Manager { get; set; }
    }
}
