// Stand-in for Fusillade: only the request Priority enum the project passes to its own ApiService.
namespace Fusillade
{
    public enum Priority { Background, UserInitiated }
}
