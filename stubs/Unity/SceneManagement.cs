// Stand-in for Unity's SceneManagement (not the real engine): one scene that is always loaded.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => SceneManager.ActiveName;
        public bool isLoaded => true;
        public int buildIndex => 0;
    }

    public static class SceneManager
    {
        internal static string ActiveName = "Main";
        public static Scene GetActiveScene() => new Scene();
        public static int sceneCount => 1;
    }
}
