// Stand-in for the game's own classes: the attribute that marks a plugin as one of the game's mods.
using System;

[AttributeUsage(AttributeTargets.Class)]
public class ContentWarningPluginAttribute : Attribute
{
    public ContentWarningPluginAttribute(string id, string version, bool vanillaCompatible)
    {
    }
}
