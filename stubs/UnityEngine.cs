// Stand-in for the Unity engine: objects, game objects and their components, the frame loop that
// starts behaviours and steps coroutines, and textures that keep their pixels in memory, with no
// renderer behind them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using StbImageWriteSharp;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        // Every object made so far, as the engine keeps them for FindObjectsOfTypeAll.
        internal static readonly List<Object> s_all = new List<Object>();

        public Object()
        {
            s_all.Add(this);
        }

        public virtual string name { get; set; }

        // The engine calls Awake and Start by name, whatever their access.
        internal static void Send(Object target, string message) => AccessTools.Method(target.GetType(), message)?.Invoke(target, null);
    }

    public class GameObject : Object
    {
        readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }

        public Scene scene { get; set; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_components.Add(component);
            Send(component, "Awake");
            return component;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_components.OfType<T>()
                .Concat(transform.m_children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Transform parent
        {
            get => m_parent;
            set
            {
                m_parent?.m_children.Remove(this);
                m_parent = value;
                m_parent?.m_children.Add(this);
            }
        }
    }

    public class MonoBehaviour : Component
    {
        static readonly List<MonoBehaviour> s_unstarted = new List<MonoBehaviour>();
        // Each running coroutine is a stack: the routine on top is the one a yield handed on to.
        static readonly List<Stack<IEnumerator>> s_routines = new List<Stack<IEnumerator>>();

        public MonoBehaviour()
        {
            s_unstarted.Add(this);
        }

        public void StartCoroutine(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            s_routines.Add(stack);
        }

        // One frame of the engine: Start on the behaviours added since the last frame, then one
        // step of each coroutine. Returns whether a coroutine still runs.
        public static bool RunFrame()
        {
            MonoBehaviour[] starting = s_unstarted.ToArray();
            s_unstarted.Clear();
            foreach (MonoBehaviour behaviour in starting)
            {
                Send(behaviour, "Start");
            }
            foreach (Stack<IEnumerator> routine in s_routines.ToArray())
            {
                Step(routine);
            }
            s_routines.RemoveAll(routine => routine.Count == 0);
            return s_routines.Count > 0;
        }

        // Runs up to the next plain yield, which waits a frame; a yielded IEnumerator runs to its
        // end before the routine that yielded it goes on.
        static void Step(Stack<IEnumerator> routine)
        {
            while (routine.Count > 0)
            {
                IEnumerator top = routine.Peek();
                if (!top.MoveNext())
                {
                    routine.Pop();
                }
                else if (top.Current is IEnumerator inner)
                {
                    routine.Push(inner);
                }
                else
                {
                    return;
                }
            }
        }
    }

    public static class Time
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
    }

    public static class Random
    {
        public static int Range(int minInclusive, int maxExclusive) => System.Random.Shared.Next(minInclusive, maxExclusive);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_all.OfType<T>().ToArray();
    }

    public record struct Rect(float x, float y, float width, float height);

    public enum TextureFormat
    {
        ARGB32,
    }

    public enum RenderTextureFormat
    {
        ARGB32,
    }

    public enum RenderTextureReadWrite
    {
        sRGB,
    }

    public class Texture : Object
    {
        // RGBA, four bytes a pixel, rows counted from the bottom as the engine counts them.
        internal byte[] m_pixels;

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new byte[width * height * 4];
        }

        public int width { get; }

        public int height { get; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
        }

        // Copies the given rect of the active render texture to destX, destY of this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Texture from = RenderTexture.active;
            for (int row = 0; row < (int)source.height; row++)
            {
                Array.Copy(from.m_pixels, (((int)source.y + row) * from.width + (int)source.x) * 4,
                    m_pixels, ((destY + row) * width + destX) * 4, (int)source.width * 4);
            }
        }

        // Uploads to the graphics card, which there is none of: the pixels already stand here.
        public void Apply()
        {
        }

        public byte[] EncodeToPNG()
        {
            var png = new MemoryStream();
            // PNG rows go from the top.
            StbImageWrite.stbi_flip_vertically_on_write(1);
            new ImageWriter().WritePng(m_pixels, width, height, ColorComponents.RedGreenBlueAlpha, png);
            return png.ToArray();
        }
    }

    public class RenderTexture : Texture
    {
        RenderTexture(int width, int height) : base(width, height)
        {
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            temp.m_pixels = null;
        }
    }

    public static class Graphics
    {
        // Same-sized textures only: the copy does not scale.
        public static void Blit(Texture source, RenderTexture dest) => source.m_pixels.CopyTo(dest.m_pixels, 0);
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect;
    }
}

namespace UnityEngine.SceneManagement
{
    public record struct Scene(string name);
}
