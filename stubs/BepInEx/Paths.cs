// Stand-in for the BepInEx plugin loader.
namespace BepInEx { }
