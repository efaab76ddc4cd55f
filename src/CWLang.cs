/*
 * Returns user-facing strings in one of eleven languages from a fixed catalog, choosing the
 * language lazily on the first Get call. Detect decides the language code once: an explicit plugin
 * setting wins; otherwise the Steam game language is mapped onto a catalog code. Get caches that
 * code in a static field and reads the string at the CWText enum's integer position, falling back
 * to English whenever the language or the position is not in the catalog. Nothing else writes the
 * cache, so the language is fixed for the session once detection succeeds.
 */
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using Steamworks;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// İstemci yerel dil merkezi: metinler Get(CWText.*) ile tek katalogdan okunur.
/// </summary>
public static class CWLang
{
    /// <summary>
    /// Each language maps to one array read by enum position, so inserting or reordering an entry
    /// in one array shifts every later text for that language. Some entries contain a {0}
    /// placeholder, and Get returns them unformatted.
    /// </summary>
    private static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]>()
    { // indeks CWText enum sırasıyla AYNI
  {"en",new[]{"Look at a surface and try again.","No tripod nearby.","No camera next to the tripod. Drop it next to the tripod first.","Camera on it! Tripod can't be deleted.","No camera on the tripod.","No film left.","Height","Tilt","Tripod controls",
"Up/Down: select   Enter: change   Backspace: default   {0}: close","Press a new key... (Backspace: cancel)","Already used by: {0}",
"Place tripod","Mount camera / aim","Remove tripod","Start / stop recording","Raise tripod","Lower tripod","Tilt up","Tilt down","Open this menu"}},
  {"tr",new[]{"Bir yüzeye bakıp tekrar dene.","Yakında stand yok.","Standın yanında kamera yok. Önce kamerayı standın yanına bırak.","Kamera var! Stand silinemez.","Standın üstünde kamera yok.","Filmde süre kalmadı.","Yükseklik","Eğim","Stand kontrolleri",
"Yukarı/Aşağı: seç   Enter: değiştir   Backspace: varsayılan   {0}: kapat","Yeni bir tuşa bas... (Backspace: iptal)","Zaten kullanılıyor: {0}",
"Stand koy","Kamerayı oturt / yönlendir","Standı sil","Kaydı başlat / durdur","Standı yükselt","Standı alçalt","Yukarı eğ","Aşağı eğ","Bu menüyü aç"}},
  {"fr",new[]{"Vise une surface et réessaie.","Aucun trépied à proximité.","Pas de caméra près du trépied. Pose-la d'abord à côté.","Caméra dessus ! Impossible de supprimer le trépied.","Pas de caméra sur le trépied.","Plus de pellicule.","Hauteur","Inclinaison","Commandes du trépied",
"Haut/Bas : choisir   Entrée : modifier   Retour arrière : défaut   {0} : fermer","Appuie sur une touche... (Retour arrière : annuler)","Déjà utilisée par : {0}",
"Poser le trépied","Fixer la caméra / orienter","Retirer le trépied","Démarrer / arrêter l'enregistrement","Monter le trépied","Baisser le trépied","Incliner vers le haut","Incliner vers le bas","Ouvrir ce menu"}},
  {"it",new[]{"Guarda una superficie e riprova.","Nessun treppiede nelle vicinanze.","Nessuna videocamera vicino al treppiede. Posala prima accanto ad esso.","Videocamera sopra! Impossibile eliminare il treppiede.","Nessuna videocamera sul treppiede.","Pellicola esaurita.","Altezza","Inclinazione","Controlli del treppiede",
"Su/Giù: seleziona   Invio: cambia   Backspace: predefinito   {0}: chiudi","Premi un nuovo tasto... (Backspace: annulla)","Già usato da: {0}",
"Posiziona treppiede","Monta videocamera / orienta","Rimuovi treppiede","Avvia / ferma registrazione","Alza il treppiede","Abbassa il treppiede","Inclina in alto","Inclina in basso","Apri questo menu"}},
  {"de",new[]{"Schau auf eine Fläche und versuche es erneut.","Kein Stativ in der Nähe.","Keine Kamera neben dem Stativ. Leg sie zuerst daneben ab.","Kamera darauf! Stativ kann nicht gelöscht werden.","Keine Kamera auf dem Stativ.","Kein Film mehr übrig.","Höhe","Neigung","Stativ-Steuerung",
"Hoch/Runter: wählen   Enter: ändern   Rücktaste: Standard   {0}: schließen","Drücke eine neue Taste... (Rücktaste: abbrechen)","Bereits belegt durch: {0}",
"Stativ aufstellen","Kamera montieren / ausrichten","Stativ entfernen","Aufnahme starten / stoppen","Stativ erhöhen","Stativ senken","Nach oben neigen","Nach unten neigen","Dieses Menü öffnen"}},
  {"es",new[]{"Mira una superficie e inténtalo de nuevo.","No hay ningún trípode cerca.","No hay cámara junto al trípode. Déjala primero a su lado.","¡Hay una cámara! No se puede eliminar el trípode.","No hay cámara en el trípode.","No queda película.","Altura","Inclinación","Controles del trípode",
"Arriba/Abajo: elegir   Intro: cambiar   Retroceso: predeterminado   {0}: cerrar","Pulsa una tecla nueva... (Retroceso: cancelar)","Ya está en uso por: {0}",
"Colocar trípode","Montar cámara / orientar","Quitar trípode","Iniciar / detener grabación","Subir trípode","Bajar trípode","Inclinar hacia arriba","Inclinar hacia abajo","Abrir este menú"}},
  {"ja",new[]{"表面を見てもう一度お試しください。","近くに三脚がありません。","三脚の近くにカメラがありません。先に三脚の横に置いてください。","カメラが乗っています！三脚は削除できません。","三脚にカメラがありません。","フィルムの残りがありません。","高さ","傾き","三脚の操作",
"上/下：選択   Enter：変更   Backspace：初期値   {0}：閉じる","新しいキーを押してください…（Backspace：キャンセル）","すでに使用中：{0}",
"三脚を置く","カメラを取り付け／向きを調整","三脚を撤去","録画の開始／停止","三脚を高くする","三脚を低くする","上に傾ける","下に傾ける","このメニューを開く"}},
  {"ko",new[]{"표면을 바라보고 다시 시도하세요.","근처에 삼각대가 없습니다.","삼각대 옆에 카메라가 없습니다. 먼저 삼각대 옆에 내려놓으세요.","카메라가 있습니다! 삼각대를 삭제할 수 없습니다.","삼각대에 카메라가 없습니다.","남은 필름이 없습니다.","높이","기울기","삼각대 조작",
"위/아래: 선택   Enter: 변경   Backspace: 기본값   {0}: 닫기","새 키를 누르세요... (Backspace: 취소)","이미 사용 중: {0}",
"삼각대 설치","카메라 장착 / 방향 조정","삼각대 제거","녹화 시작 / 중지","삼각대 높이기","삼각대 낮추기","위로 기울이기","아래로 기울이기","이 메뉴 열기"}},
  {"pt",new[]{"Olhe para uma superfície e tente de novo.","Nenhum tripé por perto.","Nenhuma câmera ao lado do tripé. Solte-a primeiro ao lado dele.","Há uma câmera! Não é possível excluir o tripé.","Nenhuma câmera no tripé.","Acabou o filme.","Altura","Inclinação","Controles do tripé",
"Cima/Baixo: selecionar   Enter: alterar   Backspace: padrão   {0}: fechar","Pressione uma nova tecla... (Backspace: cancelar)","Já usada por: {0}",
"Colocar tripé","Montar câmera / direcionar","Remover tripé","Iniciar / parar gravação","Aumentar altura do tripé","Diminuir altura do tripé","Inclinar para cima","Inclinar para baixo","Abrir este menu"}},
  {"ru",new[]{"Посмотри на поверхность и попробуй снова.","Рядом нет штатива.","Рядом со штативом нет камеры. Сначала положи её рядом.","На штативе камера! Удалить штатив нельзя.","На штативе нет камеры.","Плёнка закончилась.","Высота","Наклон","Управление штативом",
"Вверх/Вниз: выбор   Enter: изменить   Backspace: по умолчанию   {0}: закрыть","Нажми новую клавишу... (Backspace: отмена)","Уже используется: {0}",
"Поставить штатив","Установить камеру / навести","Убрать штатив","Начать / остановить запись","Поднять штатив","Опустить штатив","Наклонить вверх","Наклонить вниз","Открыть это меню"}},
  {"zh",new[]{"请看向一个表面后重试。","附近没有三脚架。","三脚架旁边没有摄像机。请先把摄像机放在旁边。","上面有摄像机！无法删除三脚架。","三脚架上没有摄像机。","胶片已用完。","高度","倾斜","三脚架控制",
"上/下：选择   Enter：更改   Backspace：恢复默认   {0}：关闭","请按下新的按键…（Backspace：取消）","已被占用：{0}",
"放置三脚架","安装摄像机 / 调整朝向","移除三脚架","开始 / 停止录制","升高三脚架","降低三脚架","向上倾斜","向下倾斜","打开此菜单"}},
    };
    /// <summary>
    /// Holds the code chosen by Detect. It stays null while Detect keeps returning null.
    /// </summary>
    private static string lang; // önbellek

    /// <summary>
    /// Returns the catalog string for k in the detected language, never null for an index the
    /// English array covers.
    /// </summary>
    public static string Get(CWText k)
    {
        // A null result from Detect is not cached, so Steam is queried again on the next call
        // until a code comes back.
        if (lang == null) lang = Detect();
        string l = lang ?? "en";
        string[] arr;
        // English is substituted in two cases: a code that is not a key in the catalog (for
        // example a setting of "pl"), or a language array too short for k. English has no further
        // fallback, so it must cover every CWText value.
        if (!T.TryGetValue(l, out arr) || (int)k >= arr.Length) arr = T["en"];
        return arr[(int)k];
    }

    /// <summary>Ayar → Steam dili (SteamApps.GetCurrentGameLanguage). Steam dili
    /// okunamazsa null döner; çağıran EN'e düşer.</summary>
    private static string Detect()
    {
        // A null setting counts as "auto". Trimming and lowercasing turn " TR " into "tr", and any
        // other non-empty value is returned without checking it against the catalog. Get then
        // handles unknown codes by falling back to English.
        string s = (Plugin.LanguageSetting ?? "auto").Trim().ToLowerInvariant();
        if (s.Length > 0 && s != "auto")
        {
            Plugin.Log.LogInfo("[Dil] ayardan: " + s);
            return s;
        }
        string raw;
        // Any exception from the Steamworks call counts as undetectable and yields null.
        try { raw = SteamApps.GetCurrentGameLanguage(); }
        catch { return null; }
        // An empty Steam answer is also treated as undetectable rather than as English.
        if (string.IsNullOrEmpty(raw)) return null;
        string l;
        // Steam API language names are mapped onto catalog codes. Several names share one code:
        // "latam" joins Spanish, "brazilian" joins Portuguese, and simplified and traditional
        // Chinese both become "zh".
        switch (raw.ToLowerInvariant())
        {
            case "turkish": l = "tr"; break;
            case "french": l = "fr"; break;
            case "italian": l = "it"; break;
            case "german": l = "de"; break;
            case "spanish": case "latam": l = "es"; break;
            case "japanese": l = "ja"; break;
            case "koreana": l = "ko"; break;
            case "brazilian": case "portuguese": l = "pt"; break;
            case "russian": l = "ru"; break;
            case "schinese": case "tchinese": l = "zh"; break;
            // Any unlisted name, such as "english" or "polish", becomes "en". That result is
            // non-null, so it gets cached.
            default: l = "en"; break;
        }
        Plugin.Log.LogInfo("[Dil] Steam dili: " + raw + " -> " + l);
        return l;
    }
}
