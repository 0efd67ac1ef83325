/*
 * Tracks the game language. On a change, it switches English mode, invalidates catalog names and
 * refreshes localized text. In English mode it registers each item's native name once per
 * language, retrying on later calls until game data is loaded.
 */
using MELROVAN.Core;
using MELROVAN.UI;

namespace MELROVAN.Runtime;

internal static class ModLocalization
{
  internal static bool Update()
  {
    if(!Localization.Loaded)
      return false;
    int language=Localization.CurrentLanguageLCID;
    bool changed=_language!=language;
    if(changed)
    {
      _language=language;
      _namesReady=false;
      TextLocalization.English=!Localization.isZHCN;
      ResourceMarketCatalog.InvalidateLanguage();
      BuildingExchangeCatalog.InvalidateLanguage();
    }
    if(TextLocalization.English&&!_namesReady&&GameMain.isRunning&&GameMain.data!=null
      &&LDB.items!=null&&LDB.items.dataArray!=null)
    {
      foreach(ItemProto item in LDB.items.dataArray)
        if(item!=null)
          TextLocalization.RegisterNativeName(item.Name,item.name);
      _namesReady=true;
    }
    if(changed)
      LocalizedText.RefreshLanguage();
    return changed;
  }

  private static bool _namesReady;
  /// <summary>
  /// int.MinValue makes the first call after loading count as a change.
  /// </summary>
  private static int _language=int.MinValue;
}
