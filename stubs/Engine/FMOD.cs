// Stand-in for FMOD Studio (FMOD.Studio): the namespace that src/ imports.
namespace FMOD.Studio
{
    public struct EventInstance { }
}
