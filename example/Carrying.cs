// The ghost's carrying scenes, run from Program while the local player is a ghost.
static class Carrying
{
    public static void Run(Level level) { }
}
