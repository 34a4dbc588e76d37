namespace Brivatia.Example
{
    // The host's part: each scene is built with the real components, run for some frames, and prints what they computed
    public static class Program
    {
        public static void Main()
        {
            CoreScene.Run();
            ChunkScene.Run();
            PuddleScene.Run();
            WebScene.Run();
            RenderingScene.Run();
            UnityEngine.Host.Reset();
        }
    }
}
