/*
 * Holds the tray monitor's interface text and a window that reports its screen DPI. Caption gives
 * the position of each string inside every row of InterfaceText.Languages, so one text is looked
 * up as Languages[row][(int)caption]. MonitorWindow calls its ApplyDpi callback once when its
 * handle is created, and again each time Windows reports a DPI change. Rescaling the layout is
 * left to whoever sets the callback.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

#region Localisable strings
// All languages use the same command identifiers in the same order as Caption.
internal enum Caption
{
    /// <summary>
    /// Index 0 is each language's name written in that language, for example "Deutsch" in the
    /// German row.
    /// </summary>
    NativeName,
    Product,
    Settings,
    Language,
    About,
    Version,
    Status,
    Options,
    Open,
    Adapter,
    Automatic,
    Startup,
    Exit,
    /// <summary>
    /// Connected is a composite format string with two placeholders: {0} for the adapter and {1}
    /// for the link speed. AlertBody takes the same pair, and Unknown takes only the adapter as
    /// {0}.
    /// </summary>
    Connected,
    Disconnected,
    Alert,
    AlertBody,
    Unknown,
    ReadError,
    StartupError,
    SaveError
}

/// <summary>
/// Static table of translated interface strings, one row per language.
/// </summary>
internal static class InterfaceText
{
    /// <summary>
    /// Ten rows, in order: English, Simplified Chinese, Traditional Chinese, French, German,
    /// Japanese, Korean, Portuguese, Russian and Spanish. Every row must hold exactly 21 strings,
    /// in Caption order. A shorter row throws IndexOutOfRangeException when a later caption is
    /// looked up. An out-of-order row shows the wrong text without any error.
    /// </summary>
    internal static readonly string[][] Languages = new string[][]
    {
        new string[]
        {
            "English", "EthernetLinkMonitor", "Settings", "Language", "About", "Version",
            "Status", "Options", "Open main window", "Select Ethernet adapter",
            "Select automatically", "Start with Windows", "Exit",
            "Ethernet adapter: {0}, link speed: {1}",
            "Ethernet disconnected", "Ethernet link speed dropped",
            "Link speed on {0} dropped to {1}.", "{0}: link speed unknown",
            "Unable to read adapter status.", "Couldn’t change the startup setting.",
            "Couldn’t save settings."
        },
        new string[]
        {
            "简体中文", "网卡监测", "设置", "界面语言", "关于", "版本",
            "状态", "选项", "打开主窗口", "选择有线网卡", "自动选择",
            "随 Windows 启动", "退出", "当前有线网卡：{0}，速率：{1}",
            "有线网卡未连接", "有线网卡速率下降", "{0} 的链路速率已降至 {1}。",
            "{0}：速率未知", "暂时无法读取网卡状态。",
            "无法更改当前用户的启动设置。", "无法保存设置。"
        },
        new string[]
        {
            "繁體中文", "網卡監測", "設定", "介面語言", "關於", "版本",
            "狀態", "選項", "開啟主視窗", "選擇有線網路介面卡", "自動選擇",
            "隨 Windows 啟動", "結束程式", "目前有線網路介面卡：{0}，速率：{1}",
            "有線網路未連線", "有線網路速率下降", "{0} 的連線速率已降至 {1}。",
            "{0}：速率不明", "暫時無法讀取網路介面卡狀態。",
            "無法變更目前使用者的啟動設定。", "無法儲存設定。"
        },
        new string[]
        {
            "Français", "Moniteur Ethernet", "Paramètres", "Langue", "À propos",
            "Version", "État", "Options", "Ouvrir la fenêtre principale",
            "Choisir une carte Ethernet", "Sélection automatique",
            "Lancer au démarrage de Windows", "Quitter", "Carte Ethernet : {0}, débit de liaison : {1}",
            "Liaison Ethernet déconnectée", "Baisse du débit de la liaison Ethernet",
            "Le débit de la liaison sur {0} est passé à {1}.", "{0} : débit de liaison inconnu",
            "Impossible de lire l’état de la carte.", "Impossible de modifier le démarrage automatique.",
            "Impossible d’enregistrer les paramètres."
        },
        new string[]
        {
            "Deutsch", "Ethernet-Monitor", "Einstellungen", "Sprache", "Über das Programm",
            "Version", "Status", "Optionen", "Hauptfenster öffnen",
            "Ethernet-Adapter auswählen", "Automatisch auswählen",
            "Mit Windows starten", "Beenden", "Ethernet-Adapter: {0}, Verbindungsgeschwindigkeit: {1}",
            "Keine Ethernet-Verbindung", "Ethernet-Verbindung langsamer",
            "Die Verbindungsgeschwindigkeit von {0} ist auf {1} gesunken.",
            "{0}: Verbindungsgeschwindigkeit unbekannt", "Der Adapterstatus kann derzeit nicht gelesen werden.",
            "Die Autostart-Einstellung konnte nicht geändert werden.",
            "Die Einstellungen konnten nicht gespeichert werden."
        },
        new string[]
        {
            "日本語", "有線LANモニター", "設定", "表示言語", "このソフトについて",
            "バージョン", "状態", "オプション", "メイン画面を開く",
            "有線LANアダプターを選択", "自動選択", "Windows 起動時に実行",
            "終了", "有線LANアダプター：{0}、リンク速度：{1}", "有線LANは未接続です",
            "有線LANのリンク速度が低下しました", "{0} のリンク速度が {1} に低下しました。",
            "{0}：リンク速度不明", "アダプターの状態を取得できません。",
            "自動起動設定を変更できませんでした。", "設定を保存できませんでした。"
        },
        new string[]
        {
            "한국어", "이더넷 모니터", "설정", "표시 언어", "프로그램 정보",
            "버전", "상태", "옵션", "기본 창 열기",
            "유선 네트워크 어댑터 선택", "자동 선택", "Windows 시작 시 실행",
            "종료", "유선 어댑터: {0}, 링크 속도: {1}", "유선 네트워크 연결 끊김",
            "유선 네트워크 링크 속도 저하", "{0}의 링크 속도가 {1}로 떨어졌습니다.",
            "{0}: 링크 속도 알 수 없음", "어댑터 상태를 읽을 수 없습니다.",
            "자동 시작 설정을 변경할 수 없습니다.", "설정을 저장할 수 없습니다."
        },
        new string[]
        {
            "Português", "Monitor Ethernet", "Definições", "Idioma", "Sobre",
            "Versão", "Estado", "Opções", "Abrir a janela principal",
            "Selecionar adaptador Ethernet", "Seleção automática",
            "Iniciar com o Windows", "Sair", "Adaptador Ethernet: {0}, velocidade da ligação: {1}",
            "Sem ligação Ethernet", "A velocidade da ligação Ethernet diminuiu",
            "A velocidade da ligação de {0} diminuiu para {1}.",
            "{0}: velocidade da ligação desconhecida", "Não é possível ler o estado do adaptador.",
            "Não foi possível alterar a opção de arranque automático.",
            "Não foi possível guardar as definições."
        },
        new string[]
        {
            "Русский", "Монитор Ethernet", "Настройки", "Язык интерфейса",
            "О программе", "Версия", "Состояние", "Параметры",
            "Открыть главное окно", "Выбрать адаптер Ethernet", "Автоматический выбор",
            "Запускать вместе с Windows", "Выход", "Адаптер Ethernet: {0}, скорость подключения: {1}",
            "Нет подключения Ethernet", "Скорость подключения Ethernet снизилась",
            "Скорость подключения адаптера {0} снизилась до {1}.",
            "{0}: скорость подключения неизвестна", "Не удаётся получить состояние адаптера.",
            "Не удалось изменить настройку автозапуска.", "Не удалось сохранить настройки."
        },
        new string[]
        {
            "Español", "Monitor de Ethernet", "Configuración", "Idioma", "Acerca de",
            "Versión", "Estado", "Opciones", "Abrir la ventana principal",
            "Seleccionar adaptador Ethernet", "Selección automática",
            "Iniciar con Windows", "Salir", "Adaptador Ethernet: {0}, velocidad de enlace: {1}",
            "Ethernet desconectado", "Ha disminuido la velocidad del enlace Ethernet",
            "La velocidad del enlace de {0} ha bajado a {1}.",
            "{0}: velocidad de enlace desconocida", "No se puede leer el estado del adaptador.",
            "No se pudo cambiar el inicio automático.", "No se pudo guardar la configuración."
        }
    };
}
#endregion

/// <summary>
/// Form that passes its current DPI to ApplyDpi, so the owner can scale fonts and sizes.
/// </summary>
internal sealed class MonitorWindow : Form
{
    /// <summary>
    /// Receives dots per inch, where 96 means 100% scaling. It must be assigned before the handle
    /// is created to receive the first value. When it is null, both notifications are skipped.
    /// </summary>
    internal Action<int> ApplyDpi;

    /// <summary>
    /// Not every user32 exports this function. Calling it there throws EntryPointNotFoundException,
    /// which OnHandleCreated catches.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr window);

    protected override void OnHandleCreated(EventArgs e)
    {
        // The base call runs first, so the handle exists before the DPI query below uses it.
        base.OnHandleCreated(e);

        int dpi;
        try
        {
            // Returns the DPI of the monitor the window is on. A zero result is filtered out by
            // the check further down.
            dpi = (int)GetDpiForWindow(this.Handle);
        }
        catch (EntryPointNotFoundException)
        {
            // Fallback when the export is missing: the DPI of the window's device context. It is
            // disposed right after the read.
            using (Graphics graphics = this.CreateGraphics())
            {
                dpi = (int)graphics.DpiX;
            }
        }

        // A zero or negative value never reaches the callback, so the callback always receives a
        // usable scale.
        if (ApplyDpi != null && dpi > 0)
        {
            ApplyDpi(dpi);
        }
    }

    protected override void WndProc(ref Message message)
    {
        // The default handling runs before the callback, for every message.
        base.WndProc(ref message);
        if (message.Msg == 0x02E0 && ApplyDpi != null) // WM_DPICHANGED
        {
            // WParam packs the X-axis DPI in its low word and the Y-axis DPI in its high word.
            // Only X is passed on. For 125% scaling, WParam 0x00780078 & 0xFFFF gives 0x78, which
            // is 120.
            ApplyDpi(message.WParam.ToInt32() & 0xFFFF);
        }
    }
}
