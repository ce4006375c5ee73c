// Stand-in for Unity UI's widgets, events and video player, DOTween's time scale and the DuloGames UI package: state only, nothing is drawn or played.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.Events;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() => listeners.ForEach(l => l());
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class LayoutGroup : MonoBehaviour
    {
        public TextAnchor childAlignment;
    }
}

namespace UnityEngine.Video
{
    public class VideoPlayer : MonoBehaviour
    {
        public string url;
    }
}

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public TMP_Text textComponent;
        public string text;
    }
}

namespace DG.Tweening
{
    public static class DOTween
    {
        public static float timeScale = 1f;
    }
}

namespace DuloGames.UI
{
    // The package's namespace, imported by 018; none of its members is called.
    public class UITooltip : UnityEngine.MonoBehaviour { }
}
