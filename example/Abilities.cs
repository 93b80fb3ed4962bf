// The ghost's abilities scenes, run from Program while the local player is a ghost.
static class Abilities
{
    public static void Run(Level level) { }
}
