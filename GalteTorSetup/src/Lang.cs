// ============================================================
// 安装界面文案（首语言：中文）
// ============================================================
static class Lang
{
    // ---------------------------------------------------------------
    // 第 1 页：欢迎说明页
    // ---------------------------------------------------------------
    public const string AppName = "薯条搜索";
    /// <summary>
    /// Being a constant, any change needs a rebuild. The same address is also written inline in
    /// HostOldWindows and MsgOldWindows, which do not read this field, so all three must be edited
    /// together.
    /// </summary>
    public const string HomeUrl = "https://search.example";

    public const string P1Title = "欢迎使用薯条搜索安装向导";
    public const string P1Warn  = "⚠ 本安装包需联网使用";
    /// <summary>
    /// Lines end with \r\n, the Windows line break that text boxes and message boxes need. Bullets
    /// are indented with full-width spaces so they line up with the Chinese text.
    /// </summary>
    public const string P1Body  = "安装程序将：\r\n"
        + "　• 检测本机是否已安装 Microsoft Edge WebView2；\r\n"
        + "　• 若未安装，自动从微软官方下载并安装；\r\n"
        + "　• 让您选择安装目录，然后完成安装。\r\n"
        + "\r\n"
        + "请确保计算机已连接网络，然后点击“下一步”。";

    // ---------------------------------------------------------------
    // 第 2 页：WebView2 环境检测
    // ---------------------------------------------------------------
    public const string P2Title = "检测 WebView2 环境";
    public const string P2Checking = "正在检测 Microsoft Edge WebView2……";
    /// <summary>
    /// {0} takes the detected WebView2 version text. P2FoundNoVer is the same message without a
    /// placeholder.
    /// </summary>
    public const string P2Found    = "✔ 已检测到 Microsoft Edge WebView2（版本 {0}），无需安装。";
    public const string P2FoundNoVer = "✔ 已检测到 Microsoft Edge WebView2，无需安装。";
    public const string P2Missing  = "✖ 未检测到 Microsoft Edge WebView2。\r\n\r\n"
        + "本程序基于 WebView2 显示网页，必须先安装。下方会自动从微软官方下载并安装，请保持联网。";
    public const string P2Note     = "注意：安装 WebView2 可能弹出系统权限（UAC）确认窗口，请点击“是”继续。";
    public const string BtnDownload = "重新下载并安装 WebView2";
    public const string P2Installed = "✔ WebView2安装完成，可以继续。";
    /// <summary>
    /// {0} receives the failure detail between two blank lines. Like every string here with braces,
    /// it must go through string.Format, and a literal brace would have to be doubled.
    /// </summary>
    public const string P2Failed    = "✖ WebView2 安装未成功。\r\n\r\n"
        + "{0}\r\n\r\n"
        + "可点击下方按钮重试；若仍失败，请手动安装后再运行本程序：\r\n"
        + "https://developer.microsoft.com/microsoft-edge/webview2/";

    // ---------------------------------------------------------------
    // 第 3 页：安装路径
    // ---------------------------------------------------------------
    public const string P3Title = "选择安装目录";
    /// <summary>
    /// {0} is the shortcut name shown inside the quotes.
    /// </summary>
    public const string P3Body  = "请选择本程序的安装位置：\r\n"
        + "　• 可直接编辑下方输入框中的路径，或点击“浏览…”选择文件夹；\r\n"
        + "　• 安装完成后，桌面与开始菜单会创建“{0}”快捷方式；\r\n"
        + "　• 卸载时会自动删除安装目录、快捷方式及书签等本地数据。";
    /// <summary>
    /// {0} is the system bitness and {1} the WebView2 description; for example, 64 yields "当前系统：64
    /// 位".
    /// </summary>
    public const string P3Env   = "当前系统：{0} 位　·　WebView2：{1}";
    public const string BtnBrowse = "浏览…";

    // ---------------------------------------------------------------
    // 第 4 页：安装进度
    // ---------------------------------------------------------------
    public const string P4Title = "正在安装";
    public const string P4Body  = "下面显示安装的每一步、每个文件和每个校验结果。全部完成后会自动进入下一步。";

    // ---------------------------------------------------------------
    // 第 5 页：完成页
    // ---------------------------------------------------------------
    public const string P5Title = "安装完成";
    /// <summary>
    /// Takes four arguments in order: product name, install directory, version, and a trailing item
    /// after the middle dot. Passing fewer makes string.Format throw FormatException.
    /// </summary>
    public const string P5Body  = "✔ {0} 已成功安装到：\r\n{1}\r\n\r\n"
        + "您可以勾选下方选项立即运行，也可以之后通过桌面快捷方式或开始菜单启动。\r\n"
        + "本安装包需联网使用，请保持网络连接。\r\n"
        + "版本 {2}　·　{3}";
    /// <summary>
    /// {0} is the name of the program offered for launch.
    /// </summary>
    public const string ChkRun  = "安装完成后立即运行 {0}";
    public const string BtnSaveLog = "保存安装日志";
    public const string MsgSaveLogTitle  = "保存安装日志";
    /// <summary>
    /// Display text and pattern pairs separated by pipes, the form a file dialog Filter expects:
    /// text files first, then all files. An odd number of parts makes that property throw.
    /// </summary>
    public const string MsgSaveLogFilter = "文本文件|*.txt|所有文件|*.*";
    public const string BtnCopyLog = "复制日志";
    public const string MsgCopied  = "日志已复制到剪贴板。";

    // ---------------------------------------------------------------
    // 按钮 / 状态栏
    // ---------------------------------------------------------------
    public const string BtnNext    = "下一步 >";
    public const string StNoNet    = "当前未检测到可用网络，请连接网络后重试（本安装包需联网使用）";
    public const string StRuntimeMissing = "未检测到 WebView2，正在从微软官方下载并安装……";
    public const string StRuntimeFail    = "WebView2安装未成功，可点击左侧按钮重试";
    public const string StInstalling     = "正在安装，请稍候……";

    public const string BtnDetail      = "查看详情";
    public const string BtnDetailClose = "收起详情";
    public const string LogTitleWrap   = "安装日志";
    public const string BtnBack     = "< 上一步";
    public const string BtnInstall  = "开始安装";
    public const string BtnFinish   = "完成";
    public const string BtnCancel   = "取消";

    // 网络提示的弹窗
    public const string MsgNoNetTitle = "网络检测";
    public const string MsgNoNet      = "当前未检测到可用的网络连接。\r\n\r\n"
        + "本安装包需联网使用，请先连接网络后重试。\r\n"
        + "（若本机已安装 WebView2，仍可继续安装，但程序运行时仍需要网络。）";

    public const string MsgBadDirTitle = "目录无效";
    public const string MsgBadDir      = "请选择一个有效的安装目录。";
    public const string MsgFailTitle   = "安装失败";

    // 安装状态栏提示
    public const string StatusDownloadFmt = "已下载 {0} / {1}";
    public const string StatusExtracting  = "正在解包……";
    public const string StatusShortcut    = "正在创建快捷方式……";
    public const string StatusDone        = "完成。";

    // ---------------------------------------------------------------
    // 安装进度日志（详细记录每一步操作）
    // ---------------------------------------------------------------
    public const string LogStart        = "开始安装 {0} {1}";
    public const string LogTitle        = "安装程序 {0}";
    public const string LogEnvPath      = "系统：{1}　·　进程架构：{2}";
    public const string LogNet          = "网络检测：{0}";

    public const string LogRuntimeFound = "✔ 检测到 WebView2：{0}";
    public const string LogRuntimeAuto  = "✖ 未检测到 WebView2，开始自动下载安装";

    public const string LogDownloadStart = "开始下载 WebView2 安装包（微软官方引导器）";
    public const string LogDownloadUrl   = "下载地址：{0}";
    /// <summary>
    /// Three slots: the percentage, then the received and total amounts. For example, 50, "1 MB"
    /// and "2 MB" give "下载进度 50%（1 MB / 2 MB）".
    /// </summary>
    public const string LogDownloadPct   = "下载进度 {0}%（{1} / {2}）";
    /// <summary>
    /// {0} is the byte count. {1:0.0} prints the seconds to one decimal, so 3.46 shows as 3.5.
    /// </summary>
    public const string LogDownloadOk    = "✔ 下载完成：{0} 字节，用时 {1:0.0} 秒";
    public const string LogDownloadFail  = "✖ 下载失败：{0}";
    public const string LogInstallStart  = "正在静默安装 WebView2（参数 /silent /install）";
    public const string LogInstallExit   = "WebView2 安装程序退出码：{0}";
    public const string LogInstallOk     = "✔ WebView2 安装成功，版本 {0}";
    public const string LogInstallFail   = "✖ WebView2 安装校验失败（仍未检测到 WebView2）";

    public const string LogPayload     = "正在解包程序文件……";
    public const string LogPayloadDone = "✔ 已释放 {0} 个文件";
    /// <summary>
    /// {1:N0} prints the size with group separators and no decimals, so 1234567 becomes 1,234,567
    /// under a culture that uses commas.
    /// </summary>
    public const string LogFile        = "释放文件：{0}（{1:N0} 字节）";

    public const string LogShortcut      = "正在创建桌面与开始菜单快捷方式……";
    public const string LogShortcutFile  = "创建快捷方式：{0}";
    public const string LogShortcutDone  = "✔ 快捷方式已创建";

    public const string LogRegistry      = "正在写入卸载信息……";
    public const string LogRegistryKey   = "注册表项：{0}";
    public const string LogRegistryDone  = "✔ 卸载信息已写入";

    public const string LogVerify        = "正在校验已安装文件……";
    /// <summary>
    /// Two counts in order: program files first, then components.
    /// </summary>
    public const string LogVerifyOk      = "✔ 校验通过：程序 {0} 个、组件 {1} 个";
    public const string LogVerifyFail    = "✖ 校验失败：缺少 {0}";

    /// <summary>
    /// {0:0.0} prints the elapsed seconds to one decimal, the same format as LogDownloadOk.
    /// </summary>
    public const string LogDone          = "✔ 安装完成，总用时 {0:0.0} 秒";
    public const string LogSummary       = "安装摘要：版本 {0}　·　安装目录 {1}";
    public const string LogFail          = "✖ 安装失败：{0}";

    // ---------------------------------------------------------------
    // 卸载程序
    // ---------------------------------------------------------------
    public const string UninstallName  = "卸载";
    /// <summary>
    /// {0} is the product name. The message also warns that bookmarks and other local data are
    /// deleted with the program.
    /// </summary>
    public const string UninstallAsk   = "确定要卸载 {0} 吗？\r\n\r\n"
        + "安装目录、桌面与开始菜单的快捷方式都会被删除。\r\n"
        + "（已保存的书签等本地数据也会一并删除）";
    public const string UninstallTitle = "卸载 {0}";
    public const string UninstallDone  = "卸载完成，程序文件已删除。";
    public const string UninstallPartial = "部分文件正被占用，系统会在后台稍后自动清理。";

    // ---------------------------------------------------------------
    // 安装包内的薯条搜索程序（刚装完马上启动的这个）
    // ---------------------------------------------------------------
    public const string HostMissingEngine = "缺少 WebView2Loader.dll，程序无法启动。\r\n请重新运行安装程序修复。";
    public const string HostMissingPage   = "找不到页面文件：\r\n{0}\r\n请重新运行安装程序修复。";
    public const string HostInitFail      = "窗口初始化失败：\r\n{0}";
    public const string HostNoRuntime     = "未检测到 Microsoft Edge WebView2，本程序需要它才能显示网页。\r\n\r\n"
        + "请重新运行安装程序安装 WebView2，或从微软官网下载安装：\r\n"
        + "https://go.microsoft.com/fwlink/?linkid=2124703";
    /// <summary>
    /// {0} is the system bitness, for example 64, using the same wording as P3Env and HostDiag.
    /// </summary>
    public const string HostBadImage      = "WebView2 组件架构不匹配（当前系统为 {0} 位）。\r\n"
        + "请重新运行安装程序，它会自动安装匹配系统的组件。";
    public const string HostMissingAssembly = "缺少程序组件 {0}。\r\n请重新运行安装程序修复。";
    public const string HostLogHint       = "日志文件：{0}";
    /// <summary>
    /// {0} is the bitness and {1} the WebView2 version or status text.
    /// </summary>
    public const string HostDiag          = "系统 {0} 位 · WebView2 {1}";

    // 工具栏（窗口内）
    public const string HostNavHome    = "返回主页面";
    public const string HostNavBack    = "返回上一页";
    public const string HostNavReload  = "刷新";
    public const string HostNavForward = "前进";
    public const string HostNavOpen    = "在浏览器中打开";
    /// <summary>
    /// {0} takes the load error text. The rest points the user to the refresh button, whose label
    /// is HostNavReload, so the two texts should stay consistent.
    /// </summary>
    public const string HostLoadFail   = "网页加载失败：{0}\r\n\r\n请检查网络连接后点击“刷新”重试。\r\n本程序需联网使用。";
    public const string HostErrorTitle = "薯条搜索 - 错误";
    public const string HostLoading    = "正在连接 {0} ……";
    /// <summary>
    /// Two slots joined by a single space.
    /// </summary>
    public const string AppsDisplay    = "{0} {1}";
    public const string ProductVersion = "2.0.8";
    /// <summary>
    /// SetupFileName repeats the 2.0.8 text literally instead of reading ProductVersion, so raising
    /// the version means editing ProductVersion, FileVersion and SetupFileName together.
    /// </summary>
    public const string FileVersion    = "2.0.8.0";
    public const string CompanyName    = "Example Studio, Inc.";
    public const string LegalCopyright = "Copyright © 2026 Example Studio, Inc.";
    public const string ProductName    = "薯条搜索";
    public const string FileDescription = "薯条搜索 网页应用";

    // ---------------------------------------------------------------
    // 系统版本检测（仅 Win10 / Win11 支持）
    // ---------------------------------------------------------------
    public const string HostOldWindows = "当前系统为 Windows {0}，无法运行本程序。\r\n\r\n"
        + "本程序使用 Microsoft Edge WebView2 显示网页，该组件要求 Windows 10 或更高版本。\r\n"
        + "（Windows 7 / 8 / 8.1 不受支持）\r\n\r\n"
        + "您仍可使用浏览器访问：\r\nhttps://search.example";
    public const string MsgOldWindowsTitle = "系统版本不支持";
    /// <summary>
    /// {0} is the Windows version text, as in HostOldWindows.
    /// </summary>
    public const string MsgOldWindows = "本安装包需要 Windows 10 或更高版本（64 位或 32 位均可）。\r\n\r\n"
        + "当前系统为 Windows {0}，无法安装本程序。\r\n"
        + "Windows 7 / 8 / 8.1 不受支持。\r\n\r\n"
        + "升级系统后即可安装，或直接用浏览器访问：\r\nhttps://search.example";

    // ---------------------------------------------------------------
    // 检查更新
    // ---------------------------------------------------------------
    public const string UpdateTitle    = "检查更新";
    public const string UpdateFail     = "检查更新失败，请检查网络后重试。";
    /// <summary>
    /// {0} is the current version and {1} the site's version, each printed after a "v".
    /// </summary>
    public const string UpdateLatest   = "当前已是最新版本。\r\n\r\n当前版本：v{0}\r\n网站最新版本：v{1}";
    /// <summary>
    /// The same two slots as UpdateLatest, with the current version first.
    /// </summary>
    public const string UpdateFound    = "发现新版本！\r\n\r\n当前版本：v{0}\r\n最新版本：v{1}\r\n\r\n是否立即下载更新包？（8 线程并行下载）";
    /// <summary>
    /// {0} is the path of the downloaded update package.
    /// </summary>
    public const string UpdateDownloaded = "更新包已下载到：\r\n\r\n{0}\r\n\r\n是否立即运行安装程序？";
    public const string UpdateDownloadFail = "更新包下载失败：\r\n{0}";
    public const string BtnMoreDetail = "显示详细过程";
    public const string BtnChangeDir   = "更改安装位置";
    /// <summary>
    /// Concatenating two constants is itself a compile-time constant. It gives the name followed
    /// directly by the version, with no separator and no file extension.
    /// </summary>
    public const string SetupFileName = "薯条搜索" + "2.0.8";
    public const string ApkFileName = "薯条搜索" + "2.0.0.1";
    public const string IsBeta = "0";
}
