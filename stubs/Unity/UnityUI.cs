// Stand-in for Unity UI's widgets, events and video player, DOTween's time scale and sequences (their callbacks run as time advances) and the DuloGames UI package: state only, nothing is drawn or played.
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
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        // Listeners added or removed while the event runs take effect on the next call.
        public void Invoke(T0 arg0) => new List<UnityAction<T0>>(listeners).ForEach(l => l(arg0));
    }

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() => new List<UnityAction>(listeners).ForEach(l => l());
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
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, UpperCase = 16 }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }

        private string m_Text;
        public TMP_Text textComponent;
        public bool readOnly;
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        // A new text tells the listeners.
        public string text
        {
            get => m_Text;
            set { if (m_Text == value) return; m_Text = value; onValueChanged.Invoke(value); }
        }
    }
}

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public class Tween { }

    public static class ShortcutExtensions
    {
        // The fade is not played: the group takes its end value at once.
        public static Tween DOFade(this UnityEngine.CanvasGroup target, float endValue, float duration)
        {
            target.alpha = endValue;
            return new Tween();
        }
    }

    // Callbacks and intervals laid end to end; each callback runs once time has advanced to its place.
    public class Sequence : Tween
    {
        private readonly List<(float time, TweenCallback callback)> callbacks = new List<(float, TweenCallback)>();
        private float duration, elapsed;

        public Sequence AppendCallback(TweenCallback callback)
        {
            callbacks.Add((duration, callback));
            return this;
        }

        public Sequence AppendInterval(float interval)
        {
            duration += interval;
            return this;
        }

        internal bool Advance(float deltaTime)
        {
            elapsed += deltaTime;
            while (callbacks.Count > 0 && callbacks[0].time <= elapsed)
            {
                TweenCallback callback = callbacks[0].callback;
                callbacks.RemoveAt(0);
                callback();
            }
            return callbacks.Count == 0;
        }
    }

    public static class DOTween
    {
        public static float timeScale = 1f;
        private static readonly List<Sequence> sequences = new List<Sequence>();

        public static Sequence Sequence()
        {
            Sequence sequence = new Sequence();
            sequences.Add(sequence);
            return sequence;
        }

        // Advances every running tween by the given time, as DOTween's manual update mode does.
        public static void ManualUpdate(float deltaTime, float unscaledDeltaTime) =>
            sequences.RemoveAll(s => s.Advance(deltaTime * timeScale));
    }
}

namespace DuloGames.UI
{
    // The package's namespace, imported by 018; none of its members is called.
    public class UITooltip : UnityEngine.MonoBehaviour { }
}
