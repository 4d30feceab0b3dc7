// Stand-in for the parts of the Unity engine that Core uses: MonoBehaviour, GameObject.AddComponent and Debug.LogException.
using System;
using System.Reflection;

namespace UnityEngine
{
  /// <summary>
  /// Lacks Unity's == that equates destroyed objects with null.
  /// </summary>
  public class MonoBehaviour
  {
  }

  public class GameObject
  {
    public GameObject(string name)
    {
      this.name = name;
    }

    public string name { get; }

    // Makes the component and calls its Awake, as the engine does.
    public T AddComponent<T>() where T : MonoBehaviour, new()
    {
      T component = new T();
      typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
      return component;
    }
  }

  public static class Debug
  {
    public static void LogException(Exception exception)
    {
      Console.Error.WriteLine(exception);
    }
  }
}
