// Stand-in for the game's Zorro libraries (Zorro.Core, Zorro.Core.Serizalization,
// Zorro.ControllerSupport, Zorro.UI): only what the plug-in calls.
using System;
using System.IO;
using UnityEngine;

namespace Zorro.Core
{
    /// <summary>A value that may be absent.</summary>
    public readonly struct Optionable<T>
    {
        private readonly T value;

        private Optionable(T value)
        {
            this.value = value;
            IsSome = true;
        }

        public static Optionable<T> None => default;

        public static Optionable<T> Some(T value) => new(value);

        public bool IsSome { get; }

        public bool IsNone => !IsSome;

        public T Value => IsSome ? value : throw new InvalidOperationException("The optionable holds no value.");

        public override string ToString() => IsSome ? $"Some({value})" : "None";
    }

    /// <summary>A behaviour of which the scene holds one: the last one awake.</summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake() => Instance = (T)this;

        protected virtual void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}

namespace Zorro.Core.Serizalization
{
    /// <summary>A value that writes itself to bytes and reads itself back.</summary>
    public interface IBinarySerializable
    {
        void Serialize(BinaryWriter writer);

        void Deserialize(BinaryReader reader);

        static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) value.Serialize(writer);
            return stream.ToArray();
        }

        static T FromManagedArray<T>(byte[] bytes) where T : IBinarySerializable, new()
        {
            var value = new T();
            using var reader = new BinaryReader(new MemoryStream(bytes));
            value.Deserialize(reader);
            return value;
        }
    }
}

namespace Zorro.ControllerSupport
{
    public enum InputScheme
    {
        KeyboardMouse,
        Gamepad,
    }

    public static class InputHandler
    {
        /// <summary>The scheme last used; the stand-in host only has a keyboard and mouse unless told.</summary>
        public static InputScheme CurrentScheme = InputScheme.KeyboardMouse;

        public static InputScheme GetCurrentUsedInputScheme() => CurrentScheme;
    }
}

namespace Zorro.UI
{
    /// <summary>A page or sub-page of a menu.</summary>
    public class PageBase : MonoBehaviour
    {
        public virtual void OnPageEnter()
        {
        }

        public virtual void OnPageEntered()
        {
        }

        public virtual void OnPageExit()
        {
        }
    }

    public abstract class UIPage : PageBase
    {
    }

    /// <summary>How one page gives way to the next.</summary>
    public abstract class PageTransistion
    {
        public abstract void Transistion(PageBase oldSubPage, PageBase newSubPage);
    }

    /// <summary>Hides the old page and shows the new one at once.</summary>
    public class SetActivePageTransistion : PageTransistion
    {
        public override void Transistion(PageBase oldSubPage, PageBase newSubPage)
        {
            if (oldSubPage != null)
            {
                oldSubPage.OnPageExit();
                oldSubPage.gameObject.SetActive(false);
            }
            newSubPage.gameObject.SetActive(true);
            newSubPage.OnPageEnter();
            newSubPage.OnPageEntered();
        }
    }

    public interface IHaveParentPage
    {
        (UIPage, PageTransistion) GetParentPage();
    }

    public interface INavigationPage
    {
    }

    /// <summary>Holds a menu's pages and shows one at a time.</summary>
    public class UIPageHandler : MonoBehaviour
    {
        public UIPage currentPage;

        public void TransistionToPage(UIPage page, PageTransistion transistion)
        {
            if (page == currentPage) return;
            var old = currentPage;
            currentPage = page;
            transistion.Transistion(old, page);
        }
    }
}
