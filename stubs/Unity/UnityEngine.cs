// Stand-in for the Unity engine (UnityEngine): not the engine, only what the plug-in calls.
namespace UnityEngine
{
}
