// Stand-in for the game's own classes: the hover text, the shop's category buttons and screen, and settings.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class InteractionUI : MonoBehaviour
{
    public TextMeshProUGUI m_text;

    /// <summary>The game's call that shows what the player looks at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetData(string hoverText) => m_text.text = hoverText;
}

public class ShopInteractibleCategory : MonoBehaviour
{
    public TextMeshProUGUI m_CategoryText;
    public string hoverText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string category)
    {
        m_CategoryText.text = category;
        hoverText = category;
    }
}

public class ShopViewScreen : MonoBehaviour
{
    public TextMeshProUGUI m_CurrentCategoryNameText;
    public string m_CurrentCategory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateViewScreen() => m_CurrentCategoryNameText.text = m_CurrentCategory;
}

/// <summary>A setting that shows in the game's settings menu.</summary>
public interface IExposedSetting
{
    string GetDisplayName();
}
