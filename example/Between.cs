// The ghost's between scenes, run from Program while the local player is a ghost.
static class Between
{
    public static void Run(Level level) { }
}
