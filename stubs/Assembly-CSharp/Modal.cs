// Stand-in for the game's own classes: its one dialog, its localized texts and its resource singletons.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using Zorro.Core;

namespace Zorro.Core
{
    /// <summary>The game's singletons that live on a scene object.</summary>
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance => FindObjectOfType<T>();
    }

    /// <summary>The game's singletons made from a resource the first time they are asked for.</summary>
    public class RetrievableResourceSingleton<T> : MonoBehaviour where T : RetrievableResourceSingleton<T>
    {
        public static T Instance
        {
            get
            {
                T found = FindObjectOfType<T>();
                if (found != null) return found;
                var go = new GameObject(typeof(T).Name);
                DontDestroyOnLoad(go);
                return go.AddComponent<T>();
            }
        }
    }
}

public class ModalOption
{
    public ModalOption(string text, Action action = null)
    {
        Text = text;
        Action = action;
    }

    public string Text { get; }
    public Action Action { get; }
}

/// <summary>The game's one dialog, reused for every message.</summary>
public class Modal : RetrievableResourceSingleton<Modal>
{
    private Action closed;

    public bool Open { get; private set; }
    public string Title { get; private set; }
    public ModalOption[] Options { get; private set; }
    public TextMeshProUGUI BodyText { get; private set; }

    private void Awake()
    {
        BodyText = new GameObject("Body").AddComponent<TextMeshProUGUI>();
        BodyText.transform.SetParent(transform);
    }

    public static void Show(string title, string body, ModalOption[] options, Action onClosed = null)
    {
        Modal modal = Instance;
        modal.Title = title;
        modal.BodyText.text = body;
        modal.Options = options;
        modal.closed = onClosed;
        modal.Open = true;
    }

    public static void ShowError(string title, string body) =>
        Show(title, body, new[] { new ModalOption(LocalizationKeys.GetLocalizedString(LocalizationKeys.Keys.OkButton)) });

    /// <summary>The player's click on one of the dialog's options.</summary>
    public void Choose(int option)
    {
        Open = false;
        Options[option].Action?.Invoke();
        closed?.Invoke();
    }
}

/// <summary>The game's own localized texts, in English and Russian.</summary>
public static class LocalizationKeys
{
    public enum Keys { OkButton, Flashlight }

    private static readonly Dictionary<Keys, (string en, string ru)> Texts = new Dictionary<Keys, (string, string)>
    {
        [Keys.OkButton] = ("OK", "ОК"),
        [Keys.Flashlight] = ("Flashlight", "Фонарик"),
    };

    public static string GetLocalizedString(Keys key) =>
        LocalizationSettings.SelectedLocale?.Identifier.Code == "ru" ? Texts[key].ru : Texts[key].en;
}
