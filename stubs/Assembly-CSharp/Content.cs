// Stand-in for the game's own classes: items, props, their databases and the content events that recordings hold.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;

namespace Zorro.Core
{
    /// <summary>The game's asset singletons; the stand-in makes each one the first time it is asked for.</summary>
    public class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>, new()
    {
        private static T instance;
        public static T Instance => instance ??= new T();
    }
}

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public Item[] Objects = new Item[0];
}

public class PropContentDatabase : SingletonAsset<PropContentDatabase>
{
    public PropContent[] Objects = new PropContent[0];
}

public class Item : ScriptableObject
{
    public byte id;
    public string displayName;
    public PropContent content;
    public List<IHaveUIData> tooltips = new List<IHaveUIData>();

    /// <summary>The game's rule: a name that is one of its localization keys gives that key's text.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetLocalizedDisplayName() =>
        Enum.TryParse(name.Replace(" ", ""), out LocalizationKeys.Keys key) ? LocalizationKeys.GetLocalizedString(key) : displayName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerable<IHaveUIData> GetTootipData() => tooltips;
}

public struct ShopItem
{
    public Item Item;
    public string DisplayName;

    public ShopItem(Item item)
    {
        Item = item;
        DisplayName = null;
        UpdateLocalizedName();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLocalizedName() => DisplayName = Item.GetLocalizedDisplayName();
}

/// <summary>Something that shows in the item's tooltip.</summary>
public interface IHaveUIData
{
}

/// <summary>A tooltip line: the key's action, and extended info built around it.</summary>
public class ItemKeyTooltip : IHaveUIData
{
    public string m_text;
    public string m_info;

    public ItemKeyTooltip(string text, string info = null)
    {
        m_text = text;
        m_info = info;
    }
}

public class PropContent : ScriptableObject
{
    public ushort id;
    public bool isArtifact;
}

public abstract class ContentEvent
{
    public abstract ushort GetID();
    public abstract string GetName();
}

/// <summary>What a clip's camera saw: each moment's content event and its score.</summary>
public class ContentBuffer
{
    public List<BufferedContent> buffer = new List<BufferedContent>();

    public float GetScore() => buffer.Sum(b => b.score);

    public class BufferedContent
    {
        public ContentEventFrame frame;
        public float score;
    }
}

public struct ContentEventFrame
{
    public ContentEvent contentEvent;
}

namespace DefaultNamespace.ContentEvents
{
    public class ArtifactContentEvent : ContentEvent
    {
        public PropContent content;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ushort GetID() => content.id;

        public override string GetName() => content.name;
    }
}

public static class ContentEventIDMapper
{
    /// <summary>The game's generated events by ID; the game (a test or the example) fills it.</summary>
    public static readonly Dictionary<ushort, Func<ContentEvent>> GeneratedEvents = new Dictionary<ushort, Func<ContentEvent>>();

    /// <summary>The game's lookup: a database prop's ID gives its event, else a generated event's ID.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ContentEvent GetContentEvent(ushort id)
    {
        PropContent prop = SingletonAsset<PropContentDatabase>.Instance.Objects.FirstOrDefault(p => p != null && p.id == id);
        return prop != null ? new DefaultNamespace.ContentEvents.ArtifactContentEvent { content = prop } : GetContentEventGenerated(id);
    }

    public static ContentEvent GetContentEventGenerated(ushort id) =>
        GeneratedEvents.TryGetValue(id, out Func<ContentEvent> make) ? make() : null;
}
