// Stand-in for UnityEngine: game objects with their components and positions, the active scene's root objects, game
// time, and coroutines that run frame by frame as the host advances frames. No hierarchy: every object is a root.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";

        /// <summary>
        /// Removes a root object at once and ignores components, whereas Unity destroys at the end
        /// of the frame and can destroy a component.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject root) SceneManager.Roots.Remove(root);
        }
    }

    public class GameObject : Object
    {
        readonly List<Component> m_components = new();

        /// <summary>
        /// A new object joins no scene here until MoveGameObjectToScene, while in Unity it is
        /// placed in the active scene.
        /// </summary>
        public GameObject(string name) => this.name = name;

        public Transform transform { get; } = new();
        public bool activeSelf { get; private set; } = true;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            m_components.Add(component);
            return component;
        }

        public T? GetComponent<T>() where T : Component => m_components.Find(component => component is T) as T;

        public void SetActive(bool value) => activeSelf = value;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public T? GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Transform
    {
        public Vector3 position;
        public Vector3 localPosition { get => position; set => position = value; }
    }

    public class MonoBehaviour : Component
    {
        static readonly List<(IEnumerator Routine, float At)> Routines = new();

        public void StartCoroutine(IEnumerator routine) => Resume(routine);

        /// <summary>The host's frame: game time moves on, and each coroutine whose wait is over runs to its next yield.</summary>
        public static void RunFrame()
        {
            Time.time += 0.02f;
            foreach (var due in Routines.FindAll(routine => routine.At <= Time.time))
            {
                Routines.Remove(due);
                Resume(due.Routine);
            }
        }

        static void Resume(IEnumerator routine)
        {
            if (routine.MoveNext())
                Routines.Add((routine, Time.time + (routine.Current is WaitForSeconds wait ? wait.m_Seconds : 0f)));
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) => m_Seconds = seconds;
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => default;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => FormattableString.Invariant($"({x:F1}, {y:F1}, {z:F1})");
    }

    public static class Mathf
    {
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Max(float a, float b) => Math.Max(a, b);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public GameObject[] GetRootGameObjects() => SceneManager.Roots.ToArray();
    }

    public static class SceneManager
    {
        internal static readonly List<GameObject> Roots = new();

        public static Scene GetActiveScene() => default;

        /// <summary>
        /// Adds without a duplicate check, so an object moved twice is listed twice, unlike Unity.
        /// </summary>
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => Roots.Add(go);
    }
}
