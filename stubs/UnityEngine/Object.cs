// Stand-in for the Unity engine (UnityEngine): a plain object model that lets the plugin run without the engine.
namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
    }
    public class GameObject : Object
    {
        public GameObject() { }
        public GameObject(string name) { this.name = name; }
    }
}
