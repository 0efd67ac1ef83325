/*
 * A Text that stores the untranslated string assigned through text and displays
 * TextLocalization.Translate of it. It translates again on enable and whenever RefreshLanguage is
 * called. The getter returns the translated text, not the stored source.
 */
using System.Collections.Generic;

using MELROVAN.Core;

using UnityEngine.UI;

namespace MELROVAN.UI;

internal sealed class LocalizedText : Text
{
    /// <summary>
    /// Only enabled instances are registered, so disabled ones catch up in OnEnable.
    /// </summary>
    private static readonly HashSet<LocalizedText> ActiveTexts = new();

    private string _source = "";

    public override string text
    {
        get => base.text;
        set
        {
            _source = value ?? "";
            ApplyTranslation();
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        ActiveTexts.Add(this);
        ApplyTranslation();
    }

    protected override void OnDisable()
    {
        ActiveTexts.Remove(this);
        base.OnDisable();
    }

    protected override void OnDestroy()
    {
        ActiveTexts.Remove(this);
        base.OnDestroy();
    }

    internal static void RefreshLanguage()
    {
        foreach (LocalizedText target in ActiveTexts)
            if (target != null) target.ApplyTranslation();
    }

    private void ApplyTranslation()
    {
        base.text = TextLocalization.Translate(_source);
    }
}
