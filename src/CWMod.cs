/*
 * Holds the per-stand and pending-mount records, the translated hint text, a component that pins a
 * mounted camera in place, and Harmony patches on the game's recording code. CWLang.Get picks a
 * language once, from the config setting and then from Steam, and indexes that language's string
 * array by the CWText value, falling back to English. MountedCamera.Set stores a target pose and
 * makes the body kinematic, and FixedUpdate and LateUpdate then reapply that pose every physics
 * step and every frame. The RestartRecordingDelayed prefix uses TripodPlugin.IsNearStand to
 * replace the game's delayed auto-record with an empty coroutine for cameras within 1.2 units of a
 * stand. The two logging prefixes only write to the log and always let the game's own methods run.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Steamworks;
using UnityEngine;

/// <summary>
/// Plain record that ties a stand id to a camera guid, a yaw and an until value, with no behaviour
/// of its own.
/// </summary>
public class PendingMount
{
    public string standId;
    public string guid;
    public float yaw;
    public float until;
}

/// <summary>
/// Mutable state for one placed stand: its root and head transforms, the stored pose, the
/// adjustable head height and the recording and LED state.
/// </summary>
public class CWStand
{
    public string  id;
    public Transform root;
    public Transform head;

    public Vector3 pos;
    public float   yaw;
    public float   tilt;
    public float   height = 1.25f; // Head height above root, adjustable
    /// <summary>
    /// NaN means no mount yaw has been stored yet, and NaN compares unequal to every value, itself
    /// included, so it can only be detected with float.IsNaN and never with ==.
    /// </summary>
    public float   mountYaw = float.NaN; // World yaw the camera was clamped onto
    public bool    recording;

    public Material  ledMat;
    /// <summary>
    /// Nullable, so null is a third state alongside true and false.
    /// </summary>
    public bool?     ledApplied;
}

// ---------------------------------------------------------------------------
// In-game text, in the language set in the config or the one the game itself
// runs in. An unknown language or an untranslated key falls back to English.
// ---------------------------------------------------------------------------
public static class CWLang
{
    /// <summary>
    /// Null means no language has been chosen yet, and Detect can itself return null, so after a
    /// failed Steam lookup detection runs again on every call until it gives a code.
    /// </summary>
    private static string lang;

    public static string Get(CWText k)
    {
        if (lang == null) lang = Detect();
        // Covers the case where Detect returned null: that call uses English and lang stays null
        // for the next try.
        string l = lang ?? "en";
        string[] t;
        // The fallback swaps in the whole English array, not a single string. A config code such
        // as "pl" has no table and shows English everywhere, and a translation with fewer entries
        // than CWText shows English for every key, even those it does translate. The English array
        // therefore has to cover every CWText value, or the index below throws.
        if (!T.TryGetValue(l, out t) || (int)k >= t.Length) t = T["en"];
        return t[(int)k];
    }

    /// <summary>
    /// Returns a table key, or null when Steam cannot be asked or reports no language.
    /// </summary>
    private static string Detect()
    {
        // Explicit setting wins, so the mod language never has to match the game's
        string s = (TripodPlugin.LanguageSetting ?? "auto").Trim().ToLowerInvariant();
        // Trimmed and lower-cased, so " DE " becomes "de". Any value other than empty or "auto" is
        // returned as it stands, even one with no table, and Get then falls back to English.
        if (s.Length > 0 && s != "auto")
        {
            TripodPlugin.Log.LogInfo("[Lang] from config: " + s);
            return s;
        }

        string sl;
        // Any exception from the Steam call counts as not known yet, so Get uses English and tries
        // again on the next lookup.
        try { sl = SteamApps.GetCurrentGameLanguage(); } catch { return null; }
        if (string.IsNullOrEmpty(sl)) return null;
        string r;
        // Maps Steam language names to the table keys. Both Chinese variants share "zh", "latam"
        // shares "es", and both Portuguese names share "pt".
        switch (sl.ToLowerInvariant())
        {
            case "turkish":  r = "tr"; break;
            case "french":   r = "fr"; break;
            case "italian":  r = "it"; break;
            case "german":   r = "de"; break;
            case "spanish": case "latam": r = "es"; break;
            case "japanese": r = "ja"; break;
            case "koreana":  r = "ko"; break;
            case "brazilian": case "portuguese": r = "pt"; break;
            case "russian":  r = "ru"; break;
            case "schinese": case "tchinese": r = "zh"; break;
            // Any Steam language without a table, for example "polish", is treated as English.
            default: r = "en"; break;
        }
        // Logged only when Steam gave a language, so the log shows both the raw Steam name and the
        // key it became.
        TripodPlugin.Log.LogInfo("[Lang] Steam language: " + sl + " -> " + r);
        return r;
    }

    // order follows CWText
    private static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]>
    {
        { "en", new[] {
            "Look at a surface and try again.",
            "No tripod nearby.",
            "No camera next to the tripod. Drop it next to the tripod first.",
            "Camera on it! Tripod can't be deleted.",
            "No camera on the tripod.",
            "No film left.",
            "Height", "Tilt",
            "Tripod controls",
            "Up/Down: select   Enter: change   Backspace: default   {0}: close",
            "Press a new key... (Backspace: cancel)",
            "Already used by: {0}",
            "Place tripod",
            "Mount camera / aim",
            "Remove tripod",
            "Start / stop recording",
            "Raise tripod",
            "Lower tripod",
            "Tilt up",
            "Tilt down",
            "Open this menu",
            "Timer: start / cancel",
            "Recording starts in",
            "Timer cancelled.",
            "Already recording.",
            "Remote stop (any distance)",
            "No tripod is recording.",
        } },
        { "tr", new[] {
            "Bir yüzeye bakıp tekrar dene.",
            "Yakında stand yok.",
            "Standın yanında kamera yok. Önce kamerayı standın yanına bırak.",
            "Kamera var! Stand silinemez.",
            "Standın üstünde kamera yok.",
            "Filmde süre kalmadı.",
            "Yükseklik", "Eğim",
            "Stand kontrolleri",
            "Yukarı/Aşağı: seç   Enter: değiştir   Backspace: varsayılan   {0}: kapat",
            "Yeni bir tuşa bas... (Backspace: iptal)",
            "Zaten kullanılıyor: {0}",
            "Stand koy",
            "Kamerayı oturt / yönlendir",
            "Standı sil",
            "Kaydı başlat / durdur",
            "Standı yükselt",
            "Standı alçalt",
            "Yukarı eğ",
            "Aşağı eğ",
            "Bu menüyü aç",
            "Zamanlayıcı: başlat / iptal",
            "Kayıt başlamasına",
            "Zamanlayıcı iptal edildi.",
            "Zaten kayıt yapılıyor.",
            "Uzaktan durdur (her mesafe)",
            "Kayıt yapan stand yok.",
        } },
        { "fr", new[] {
            "Vise une surface et réessaie.",
            "Aucun trépied à proximité.",
            "Pas de caméra près du trépied. Pose-la d'abord à côté.",
            "Caméra dessus ! Impossible de supprimer le trépied.",
            "Pas de caméra sur le trépied.",
            "Plus de pellicule.",
            "Hauteur", "Inclinaison",
            "Commandes du trépied",
            "Haut/Bas : choisir   Entrée : modifier   Retour arrière : défaut   {0} : fermer",
            "Appuie sur une touche... (Retour arrière : annuler)",
            "Déjà utilisée par : {0}",
            "Poser le trépied",
            "Fixer la caméra / orienter",
            "Retirer le trépied",
            "Démarrer / arrêter l'enregistrement",
            "Monter le trépied",
            "Baisser le trépied",
            "Incliner vers le haut",
            "Incliner vers le bas",
            "Ouvrir ce menu",
            "Minuteur : lancer / annuler",
            "L'enregistrement démarre dans",
            "Minuteur annulé.",
            "Enregistrement déjà en cours.",
            "Arrêt à distance",
            "Aucun trépied n'enregistre.",
        } },
        { "it", new[] {
            "Guarda una superficie e riprova.",
            "Nessun treppiede nelle vicinanze.",
            "Nessuna videocamera vicino al treppiede. Posala prima accanto ad esso.",
            "Videocamera sopra! Impossibile eliminare il treppiede.",
            "Nessuna videocamera sul treppiede.",
            "Pellicola esaurita.",
            "Altezza", "Inclinazione",
            "Controlli del treppiede",
            "Su/Giù: seleziona   Invio: cambia   Backspace: predefinito   {0}: chiudi",
            "Premi un nuovo tasto... (Backspace: annulla)",
            "Già usato da: {0}",
            "Posiziona treppiede",
            "Monta videocamera / orienta",
            "Rimuovi treppiede",
            "Avvia / ferma registrazione",
            "Alza il treppiede",
            "Abbassa il treppiede",
            "Inclina in alto",
            "Inclina in basso",
            "Apri questo menu",
            "Timer: avvia / annulla",
            "La registrazione inizia tra",
            "Timer annullato.",
            "Registrazione già in corso.",
            "Arresto a distanza",
            "Nessun treppiede sta registrando.",
        } },
        { "de", new[] {
            "Schau auf eine Fläche und versuche es erneut.",
            "Kein Stativ in der Nähe.",
            "Keine Kamera neben dem Stativ. Leg sie zuerst daneben ab.",
            "Kamera darauf! Stativ kann nicht gelöscht werden.",
            "Keine Kamera auf dem Stativ.",
            "Kein Film mehr übrig.",
            "Höhe", "Neigung",
            "Stativ-Steuerung",
            "Hoch/Runter: wählen   Enter: ändern   Rücktaste: Standard   {0}: schließen",
            "Drücke eine neue Taste... (Rücktaste: abbrechen)",
            "Bereits belegt durch: {0}",
            "Stativ aufstellen",
            "Kamera montieren / ausrichten",
            "Stativ entfernen",
            "Aufnahme starten / stoppen",
            "Stativ erhöhen",
            "Stativ senken",
            "Nach oben neigen",
            "Nach unten neigen",
            "Dieses Menü öffnen",
            "Timer: starten / abbrechen",
            "Aufnahme startet in",
            "Timer abgebrochen.",
            "Aufnahme läuft bereits.",
            "Fernstopp",
            "Kein Stativ nimmt auf.",
        } },
        { "es", new[] {
            "Mira una superficie e inténtalo de nuevo.",
            "No hay ningún trípode cerca.",
            "No hay cámara junto al trípode. Déjala primero a su lado.",
            "¡Hay una cámara! No se puede eliminar el trípode.",
            "No hay cámara en el trípode.",
            "No queda película.",
            "Altura", "Inclinación",
            "Controles del trípode",
            "Arriba/Abajo: elegir   Intro: cambiar   Retroceso: predeterminado   {0}: cerrar",
            "Pulsa una tecla nueva... (Retroceso: cancelar)",
            "Ya está en uso por: {0}",
            "Colocar trípode",
            "Montar cámara / orientar",
            "Quitar trípode",
            "Iniciar / detener grabación",
            "Subir trípode",
            "Bajar trípode",
            "Inclinar hacia arriba",
            "Inclinar hacia abajo",
            "Abrir este menú",
            "Temporizador: iniciar / cancelar",
            "La grabación empieza en",
            "Temporizador cancelado.",
            "Ya se está grabando.",
            "Parada remota",
            "Ningún trípode está grabando.",
        } },
        { "ja", new[] {
            "表面を見てもう一度お試しください。",
            "近くに三脚がありません。",
            "三脚の近くにカメラがありません。先に三脚の横に置いてください。",
            "カメラが乗っています！三脚は削除できません。",
            "三脚にカメラがありません。",
            "フィルムの残りがありません。",
            "高さ", "傾き",
            "三脚の操作",
            "上/下：選択   Enter：変更   Backspace：初期値   {0}：閉じる",
            "新しいキーを押してください…（Backspace：キャンセル）",
            "すでに使用中：{0}",
            "三脚を置く",
            "カメラを取り付け／向きを調整",
            "三脚を撤去",
            "録画の開始／停止",
            "三脚を高くする",
            "三脚を低くする",
            "上に傾ける",
            "下に傾ける",
            "このメニューを開く",
            "タイマー：開始／キャンセル",
            "録画開始まで",
            "タイマーをキャンセルしました。",
            "すでに録画中です。",
            "遠隔で停止",
            "録画中の三脚はありません。",
        } },
        { "ko", new[] {
            "표면을 바라보고 다시 시도하세요.",
            "근처에 삼각대가 없습니다.",
            "삼각대 옆에 카메라가 없습니다. 먼저 삼각대 옆에 내려놓으세요.",
            "카메라가 있습니다! 삼각대를 삭제할 수 없습니다.",
            "삼각대에 카메라가 없습니다.",
            "남은 필름이 없습니다.",
            "높이", "기울기",
            "삼각대 조작",
            "위/아래: 선택   Enter: 변경   Backspace: 기본값   {0}: 닫기",
            "새 키를 누르세요... (Backspace: 취소)",
            "이미 사용 중: {0}",
            "삼각대 설치",
            "카메라 장착 / 방향 조정",
            "삼각대 제거",
            "녹화 시작 / 중지",
            "삼각대 높이기",
            "삼각대 낮추기",
            "위로 기울이기",
            "아래로 기울이기",
            "이 메뉴 열기",
            "타이머: 시작 / 취소",
            "녹화 시작까지",
            "타이머가 취소되었습니다.",
            "이미 녹화 중입니다.",
            "원격 중지",
            "녹화 중인 삼각대가 없습니다.",
        } },
        { "pt", new[] {
            "Olhe para uma superfície e tente de novo.",
            "Nenhum tripé por perto.",
            "Nenhuma câmera ao lado do tripé. Solte-a primeiro ao lado dele.",
            "Há uma câmera! Não é possível excluir o tripé.",
            "Nenhuma câmera no tripé.",
            "Acabou o filme.",
            "Altura", "Inclinação",
            "Controles do tripé",
            "Cima/Baixo: selecionar   Enter: alterar   Backspace: padrão   {0}: fechar",
            "Pressione uma nova tecla... (Backspace: cancelar)",
            "Já usada por: {0}",
            "Colocar tripé",
            "Montar câmera / direcionar",
            "Remover tripé",
            "Iniciar / parar gravação",
            "Aumentar altura do tripé",
            "Diminuir altura do tripé",
            "Inclinar para cima",
            "Inclinar para baixo",
            "Abrir este menu",
            "Temporizador: iniciar / cancelar",
            "A gravação começa em",
            "Temporizador cancelado.",
            "Já está gravando.",
            "Parar remotamente",
            "Nenhum tripé está gravando.",
        } },
        { "ru", new[] {
            "Посмотри на поверхность и попробуй снова.",
            "Рядом нет штатива.",
            "Рядом со штативом нет камеры. Сначала положи её рядом.",
            "На штативе камера! Удалить штатив нельзя.",
            "На штативе нет камеры.",
            "Плёнка закончилась.",
            "Высота", "Наклон",
            "Управление штативом",
            "Вверх/Вниз: выбор   Enter: изменить   Backspace: по умолчанию   {0}: закрыть",
            "Нажми новую клавишу... (Backspace: отмена)",
            "Уже используется: {0}",
            "Поставить штатив",
            "Установить камеру / навести",
            "Убрать штатив",
            "Начать / остановить запись",
            "Поднять штатив",
            "Опустить штатив",
            "Наклонить вверх",
            "Наклонить вниз",
            "Открыть это меню",
            "Таймер: запуск / отмена",
            "Запись начнётся через",
            "Таймер отменён.",
            "Запись уже идёт.",
            "Остановить дистанционно",
            "Ни один штатив не записывает.",
        } },
        { "zh", new[] {
            "请看向一个表面后重试。",
            "附近没有三脚架。",
            "三脚架旁边没有摄像机。请先把摄像机放在旁边。",
            "上面有摄像机！无法删除三脚架。",
            "三脚架上没有摄像机。",
            "胶片已用完。",
            "高度", "倾斜",
            "三脚架控制",
            "上/下：选择   Enter：更改   Backspace：恢复默认   {0}：关闭",
            "请按下新的按键…（Backspace：取消）",
            "已被占用：{0}",
            "放置三脚架",
            "安装摄像机 / 调整朝向",
            "移除三脚架",
            "开始 / 停止录制",
            "升高三脚架",
            "降低三脚架",
            "向上倾斜",
            "向下倾斜",
            "打开此菜单",
            "定时器：开始 / 取消",
            "录制将在以下时间后开始",
            "定时器已取消。",
            "已在录制中。",
            "远程停止",
            "没有正在录制的三脚架。",
        } },
    };
}

// ---------------------------------------------------------------------------
// Keeps the mounted camera kinematic and pinned at the stand's aim every
// frame, after the game's own updates, so nothing snaps back.
// ---------------------------------------------------------------------------
public class MountedCamera : MonoBehaviour
{
    /// <summary>
    /// Target pose captured by Set; both update methods write it back unchanged until Set is called
    /// again.
    /// </summary>
    private Vector3    pos;
    private Quaternion rot;
    private Rigidbody  rb;

    /// <summary>
    /// Caches the Rigidbody, so FixedUpdate does nothing until Set has run at least once. Calling
    /// it again just moves the pin to a new pose.
    /// </summary>
    public void Set(Vector3 p, Quaternion r)
    {
        pos = p;
        rot = r;
        rb  = GetComponent<Rigidbody>();

        // Leftover velocities are cleared only when the body is still dynamic, before it is made
        // kinematic, so it carries no motion into the pinned state. A body that is already
        // kinematic goes straight to placement.
        if (rb != null && !rb.isKinematic)
        {
            rb.linearVelocity  = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.isKinematic     = true;
        }

        // Places the object at once rather than waiting for the next physics step or frame.
        transform.SetPositionAndRotation(pos, rot);
    }

    /// <summary>
    /// Runs each physics step and drives the body through rb.position and rb.rotation, so physics
    /// keeps it at the pinned pose; with no Rigidbody the pin rests on LateUpdate alone.
    /// </summary>
    private void FixedUpdate()
    {
        if (rb == null) return;
        // If the body became non-kinematic for any reason, make it kinematic again
        if (!rb.isKinematic) rb.isKinematic = true;
        // Written every step rather than once, because any code that moved the body or changed its
        // kinematic flag in between would otherwise stick.
        rb.position = pos;
        rb.rotation = rot;
    }

    /// <summary>
    /// LateUpdate runs after every Update of the frame, so this last write overrides any script
    /// that moved the transform earlier in the frame.
    /// </summary>
    private void LateUpdate()
    {
        transform.SetPositionAndRotation(pos, rot);
    }
}

// ---------------------------------------------------------------------------
// A camera sitting on a tripod must not auto-record. The game's delayed
// restart of recording is cancelled if the camera is within range of one of
// our stands.
// ---------------------------------------------------------------------------
[HarmonyPatch(typeof(VideoCamera), "RestartRecordingDelayed")]
internal static class StandSkipAutoRecordPatch
{
    /// <summary>
    /// A Harmony prefix: returning true lets the game's RestartRecordingDelayed run as usual, and
    /// returning false skips it and hands __result back to the caller as the coroutine.
    /// </summary>
    private static bool Prefix(VideoCamera __instance, ref System.Collections.IEnumerator __result)
    {
        Transform t = __instance.transform;
        // When the camera has a parent, the parent's position is tested instead of the camera's
        // own, so the distance check follows whatever the camera is attached to.
        Vector3 pos = (t.parent != null) ? t.parent.position : t.position;
        // Cameras farther than 1.2 units from every stand keep the game's normal behaviour
        // untouched.
        if (!TripodPlugin.IsNearStand(pos, 1.2f)) return true;

        TripodPlugin.Log.LogInfo("[Stand] Camera near a tripod: automatic 4 second recording cancelled.");

        // Clear the recording flag if it is already set
        var info = (VideoInfoEntry)AccessTools.Field(
            typeof(VideoCamera), "m_recorderInfoEntry").GetValue(__instance);
        // The private recorder entry is read by reflection. The flag is cleared only when it is
        // actually set, and SetDirty is then called so the changed entry is marked.
        if (info != null && info.isRecording)
        {
            info.isRecording = false;
            info.SetDirty();
        }

        __result = Nothing(); // empty coroutine: nothing flips the red LED back on
        // Skips the original method, so the coroutine returned is the empty one assigned above.
        return false;
    }

    /// <summary>
    /// Yields no steps, so a coroutine started from it ends on its first advance.
    /// </summary>
    private static System.Collections.IEnumerator Nothing()
    {
        yield break;
    }
}

// ---------------------------------------------------------------------------
// Diagnostics: log every start and stop of a recording, with the camera and
// the requesting player.
// ---------------------------------------------------------------------------
[HarmonyPatch(typeof(RecordingsHandler), "StartRecording")]
internal static class StartRecordingLogPatch
{
    /// <summary>
    /// Returns void, so Harmony always runs the original StartRecording after this. A null
    /// playerView is logged as "null" rather than an actor number.
    /// </summary>
    private static void Prefix(ItemInstanceData data, PhotonView playerView)
    {
        TripodPlugin.Log.LogInfo("[StartRecording] camera=" + data.m_guid +
            " playerView=" + (playerView == null ? "null" : playerView.OwnerActorNr.ToString()));
    }
}

[HarmonyPatch(typeof(RecordingsHandler), "StopRecording")]
internal static class StopRecordingLogPatch
{
    /// <summary>
    /// Only logs the camera guid and always lets StopRecording run afterwards.
    /// </summary>
    private static void Prefix(ItemInstanceData data)
    {
        TripodPlugin.Log.LogInfo("[StopRecording] camera=" + data.m_guid);
    }
}
