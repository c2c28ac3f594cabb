/*
 * Holds a three-language string table (Chinese, English, Korean) and one static current-language
 * index that T, F, Wrap and the Code and InnoName properties read. Codes, InnoNames, NativeNames,
 * BodyFonts and every table row are parallel, so index 0 is zh, 1 is en and 2 is ko throughout.
 * Callers get an index from Parse or FromSystem, then apply it with Set or cycle it with Next, and
 * after that look text up by key. The static constructor fills the table before any member is
 * used, and nothing locks the shared index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Syvonex.Setup
{
    internal static class Localizer
    {
        /// <summary>
        /// Parse matches input against these codes, and the position is the language number. Adding
        /// a language means extending every parallel array and every A row, and also changing the
        /// literal 3 in Set and 2 in Wrap.
        /// </summary>
        public static readonly string[] Codes       = { "zh", "en", "ko" };
        /// <summary>
        /// Parallel to Codes; InnoName returns the entry at the current index.
        /// </summary>
        public static readonly string[] InnoNames   = { "chinesesimplified", "english", "korean" };
        /// <summary>
        /// Each language's name written in that language, at the same index as Codes.
        /// </summary>
        public static readonly string[] NativeNames = { "简体中文", "English", "한국어" };

        // One body font stack per language, in the same order as Codes.
        public static readonly string[] BodyFonts =
        {
            "Microsoft YaHei UI, Segoe UI, Malgun Gothic",
            "Segoe UI, Microsoft YaHei UI, Malgun Gothic",
            "Malgun Gothic, Segoe UI, Microsoft YaHei UI",
        };

        // key => [zh, en, ko]
        static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>();

        // Default is English.
        static int _lang = 1;

        /// <summary>
        /// Code and InnoName index the arrays directly; that stays in range because _lang starts at
        /// 1 and Set only ever stores 0, 1 or 2.
        /// </summary>
        public static int Lang { get { return _lang; } }
        public static string Code { get { return Codes[_lang]; } }
        public static string InnoName { get { return InnoNames[_lang]; } }

        /// <summary>
        /// Examples: Set(-1) gives -1 % 3 = -1, then +3 = 2, then % 3 = 2, which is Korean. Set(4)
        /// gives 4 % 3 = 1, then +3 = 4, then % 3 = 1, which is English.
        /// </summary>
        public static void Set(int lang)
        {
            // `(x % 3 + 3) % 3` so a negative seed can never index out of range.
            _lang = (lang % 3 + 3) % 3;
        }

        /// <summary>
        /// Cycles zh to en to ko and back to zh; from 2, Set(3) wraps to 0.
        /// </summary>
        public static void Next() { Set(_lang + 1); }

        /// <summary>
        /// Returns the index of the matching code, or -1 for null or no match; it does not change
        /// the current language.
        /// </summary>
        public static int Parse(string code)
        {
            if (code == null) return -1;
            // Trimming and invariant lowercasing let " EN-us " match en.
            code = code.Trim().ToLowerInvariant();
            for (int i = 0; i < Codes.Length; i++)
            {
                // A code matches exactly or as the first part of a hyphenated tag. So "zh-Hans-CN"
                // gives 0, while "en_US" (underscore) and "zhx" give -1.
                if (code == Codes[i] || code.StartsWith(Codes[i] + "-", StringComparison.Ordinal))
                    return i;
            }
            return -1;
        }

        // First-run default. The Chinese locales fold into `zh`; anything unknown falls back to English.
        public static int FromSystem()
        {
            // For the invariant culture Name is empty, which Parse rejects, so the result falls
            // back to 1.
            string name = CultureInfo.CurrentUICulture.Name; // "zh-CN", "en-US", "ko-KR", ...
            int l = Parse(name);
            // Examples: "zh-TW" gives 0, "ko-KR" gives 2, and "fr-FR" gives -1, which becomes 1
            // (English).
            return l >= 0 ? l : 1;
        }

        /// <summary>
        /// Reads the row for the current _lang. An unknown key shows up as "[key]" instead of
        /// throwing, but a null key still throws from TryGetValue.
        /// </summary>
        public static string T(string key)
        {
            string[] row;
            if (!Table.TryGetValue(key, out row)) return "[" + key + "]";
            return row[_lang];
        }

        // F = "format".
        public static string F(string key, params object[] args)
        {
            // Formats with the system's CurrentCulture, not the selected language, and
            // string.Format throws if the template names an index beyond args. That is why
            // opt_update_note_nover uses only {1}: callers can pass the same two arguments as for
            // opt_update_note and {0} is just unused.
            return string.Format(CultureInfo.CurrentCulture, T(key), args);
        }

        // Korean only: joins adjacent non-space characters with U+2060 (word joiner),
        // so lines break at spaces rather than inside words.
        public static string Wrap(string s)
        {
            // Only Korean (index 2) is changed; other languages, null and empty strings come back
            // as given.
            if (_lang != 2 || string.IsNullOrEmpty(s)) return s;
            // Capacity of twice the length is enough, because at most one joiner follows each
            // character.
            var sb = new StringBuilder(s.Length * 2);
            for (int i = 0; i < s.Length; i++)
            {
                sb.Append(s[i]);
                // A joiner goes between every pair of non-whitespace characters, punctuation
                // included. Example: "설치 완료" becomes 설+U+2060+치, a space, then 완+U+2060+료.
                if (i + 1 < s.Length && !char.IsWhiteSpace(s[i]) && !char.IsWhiteSpace(s[i + 1]))
                    sb.Append('\u2060');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Keys is the live key collection of Table.
        /// </summary>
        public static IEnumerable<string> Keys { get { return Table.Keys; } }
        /// <summary>
        /// Unlike T, Raw ignores _lang and throws for an unknown key or for a lang outside 0..2.
        /// </summary>
        public static string Raw(string key, int lang) { return Table[key][lang]; }

        /// <summary>
        /// The argument order zh, en, ko must match Codes. Repeating a key replaces the earlier
        /// row, so the last A wins.
        /// </summary>
        static void A(string key, string zh, string en, string ko)
        {
            Table[key] = new[] { zh, en, ko };
        }

        // ---- the strings ---------------------------------------------------

        static Localizer()
        {
            // Table already exists here, because static field initializers run before the static
            // constructor body.
            A("win_title", "Syvonex 安装程序", "Syvonex Setup", "Syvonex 설치");
            // {0} is filled in by the caller through F.
            A("tip_lang", "语言：{0}（点击切换）", "Language: {0} (click to change)", "언어: {0} (클릭하여 변경)");
            A("tip_min", "最小化", "Minimise", "최소화");
            A("tip_close", "关闭", "Close", "닫기");
            A("tip_close_busy", "安装过程中不能关闭", "Cannot close while installing", "설치 중에는 닫을 수 없습니다");

            // Left panel.
            A("pill", "MINT", "MINT", "MINT");
            // The \n gives an explicit line break inside the tagline.
            A("tagline", "和 AI，\n一起做音乐。", "Make music\nwith AI.", "AI와 함께\n음악을 만들어요.");

            // Welcome.
            A("wel_title", "欢迎使用 Syvonex", "Welcome to Syvonex", "Syvonex에 오신 것을 환영합니다");
            A("wel_desc", "免费使用、AI 原生的 Windows 音乐工作站。", "A free, AI-native music workstation for Windows.", "Windows용 무료 음악 작업 도구입니다. AI 에이전트와 함께 작곡하고 믹싱할 수 있습니다.");
            A("chip_free", "免费", "Free", "무료");
            A("wel_start", "开始  →", "Start  →", "시작  →");
            // {0} is the version text passed to F.
            A("chip_version", "版本 {0}", "Version {0}", "버전 {0}");

            // Configure.
            A("opt_folder", "安装位置", "Install location", "설치 위치");
            A("opt_browse", "浏览…", "Browse…", "찾아보기…");
            A("opt_browse_title", "选择 Syvonex 的安装文件夹", "Choose the folder for Syvonex", "Syvonex를 설치할 폴더 선택");
            // {0} is the installed version and {1} is the new version.
            A("opt_update_note", "已安装 Syvonex {0}，将更新到 {1}。", "Syvonex {0} is installed and will be updated to {1}.", "Syvonex {0}이(가) 설치되어 있으며 {1}(으)로 업데이트합니다.");
            // No registered version came back. The user still needs to know an upgrade will happen.
            A("opt_update_note_nover", "已安装 Syvonex，将更新到 {1}。", "Syvonex is installed and will be updated to {1}.", "Syvonex가 설치되어 있으며 {1}(으)로 업데이트합니다.");
            A("opt_desktop", "创建桌面快捷方式", "Create a desktop shortcut", "바탕 화면 바로 가기 만들기");
            A("opt_license_check", "我已阅读并同意", "I have read and agree to the", "다음 사항을 읽었으며 동의합니다:");
            A("opt_license_link", "许可协议", "licence", "라이선스");
            A("opt_back", "返回", "Back", "뒤로");
            A("opt_install", "安装", "Install", "설치");
            A("opt_update", "更新", "Update", "업데이트");

            // License window.
            A("lic_title", "许可协议", "Licence", "라이선스");
            A("lic_close", "关闭", "Close", "닫기");

            // Installing.
            A("ins_title", "正在安装", "Installing", "설치 중");
            A("ins_title_update", "正在更新", "Updating", "업데이트 중");
            A("ins_stage_verify", "正在校验安装文件", "Checking the installer", "설치 파일 확인 중");
            A("ins_stage_files", "正在复制文件", "Copying files", "파일 복사 중");
            A("ins_stage_finish", "正在完成设置", "Finishing up", "마무리하는 중");
            A("ins_progress", "进度", "Progress", "진행률");

            // Done.
            A("done_badge", "准备就绪", "All set", "준비 완료");
            A("done_title", "安装完成", "Syvonex is installed", "설치 완료");
            A("done_title_update", "更新完成", "Syvonex is updated", "업데이트 완료");
            A("done_desc", "可以从开始菜单打开 Syvonex。", "You can open Syvonex from the Start menu.", "시작 메뉴에서 Syvonex를 열 수 있습니다.");
            A("done_launch", "启动 Syvonex", "Launch Syvonex", "Syvonex 실행");
            A("done_finish", "完成", "Finish", "마침");
            A("done_launch_failed", "无法自动启动，请从开始菜单打开 Syvonex。", "Syvonex could not be started. Open it from the Start menu.", "자동으로 실행하지 못했습니다. 시작 메뉴에서 Syvonex를 여세요.");
            A("done_no_wv2", "还需要 Microsoft Edge WebView2 运行时（Windows 11 自带），请从 Microsoft 安装。", "Syvonex also needs the Microsoft Edge WebView2 Runtime (built into Windows 11). Install it from Microsoft.", "Microsoft Edge WebView2 런타임도 필요합니다(Windows 11에는 기본 포함). Microsoft에서 설치하세요.");

            // Dialogue actions.
            A("btn_back", "返回", "Back", "뒤로");
            A("btn_retry", "重试", "Retry", "다시 시도");
            A("btn_ok", "知道了", "OK", "확인");
            A("btn_change_folder", "更改位置", "Change folder", "위치 변경");
            A("btn_exit", "退出", "Exit", "종료");

            // "Syvonex is running".
            A("run_title", "Syvonex 正在运行", "Syvonex is running", "Syvonex가 실행 중입니다");
            A("run_desc", "先关闭 Syvonex（包括托盘里的），再重试。", "Close Syvonex first, including the tray icon, then retry.", "먼저 Syvonex(트레이 포함)를 닫고 다시 시도하세요.");

            // Folder errors.
            A("err_folder_title", "这个文件夹不能用于安装", "This folder cannot be used", "이 폴더에는 설치할 수 없습니다");
            A("err_folder_empty", "请输入安装位置。", "Enter an install location.", "설치 위치를 입력하세요.");
            // The doubled backslash in the C# literal shows as a single one, as in C:\Syvonex.
            A("err_folder_invalid", "请输入本机磁盘上的完整路径，例如 C:\\Syvonex。", "Enter a full path on a local drive, for example C:\\Syvonex.", "로컬 드라이브의 전체 경로를 입력하세요. 예: C:\\Syvonex");
            A("err_folder_network", "不支持网络位置，请选择本机磁盘上的文件夹。", "Network locations are not supported. Choose a folder on a local drive.", "네트워크 위치는 지원하지 않습니다. 로컬 드라이브의 폴더를 선택하세요.");
            A("err_folder_root", "不能安装到磁盘根目录，请选择一个文件夹。", "Syvonex cannot be installed in a drive root. Choose a folder.", "드라이브 루트에는 설치할 수 없습니다. 폴더를 선택하세요.");
            A("err_folder_write", "没有写入这个位置的权限，请选择你有权限的文件夹。", "You do not have permission to write here. Choose a folder you can write to.", "이 위치에 쓸 권한이 없습니다. 쓸 수 있는 폴더를 선택하세요.");
            A("err_folder_nonempty", "这个文件夹里已有其他内容，请选新建的或空的文件夹。", "This folder already has other files. Choose a new or empty folder.", "이 폴더에는 다른 파일이 이미 있습니다. 새 폴더나 빈 폴더를 선택하세요.");

            // Install failed.
            A("err_install_title", "没有安装成功", "Setup did not finish", "설치하지 못했습니다");
            A("err_corrupt", "安装文件校验未通过，可能已损坏。请重新下载 Syvonex 安装程序。", "The installer failed its integrity check and may be damaged. Download Syvonex Setup again.", "설치 파일 검사에 실패했습니다. 파일이 손상되었을 수 있으니 Syvonex 설치 프로그램을 다시 내려받으세요.");
            A("err_generic", "安装没有完成。", "Setup could not be completed.", "설치를 완료하지 못했습니다.");
            // err_code_1 to err_code_8 each have a fixed message; err_code_other takes the
            // unexpected value as {0}.
            A("err_code_1", "安装引擎没能启动。", "The installer engine could not start.", "설치 엔진을 시작하지 못했습니다.");
            A("err_code_2", "安装已取消。", "Setup was cancelled.", "설치가 취소되었습니다.");
            A("err_code_3", "准备安装时出错。", "An error occurred while preparing to install.", "설치를 준비하는 중 오류가 발생했습니다.");
            A("err_code_4", "复制文件时出错。", "An error occurred while copying files.", "파일을 복사하는 중 오류가 발생했습니다.");
            A("err_code_5", "安装在中途被取消。", "Setup was cancelled part-way through.", "설치가 도중에 취소되었습니다.");
            A("err_code_6", "安装进程被强制结束。", "The setup process was forcibly terminated.", "설치 프로세스가 강제로 종료되었습니다.");
            A("err_code_7", "现在无法继续安装。", "Setup cannot continue right now.", "지금은 설치를 계속할 수 없습니다.");
            A("err_code_8", "需要先重启电脑才能继续安装。", "The computer must be restarted before setup can continue.", "설치를 계속하려면 컴퓨터를 다시 시작해야 합니다.");
            A("err_code_other", "安装引擎返回了意外的结果（{0}）。", "The installer engine returned an unexpected result ({0}).", "설치 엔진이 예기치 않은 결과({0})를 반환했습니다.");
            A("err_log", "日志：{0}", "Log: {0}", "로그: {0}");

            // Engine could not be started at all - distinct from a failed install.
            A("err_cannot_run", "无法启动安装引擎：{0}", "Could not start the installer engine: {0}", "설치 엔진을 시작할 수 없습니다: {0}");
            A("err_disk", "无法准备安装文件：{0}", "Could not prepare the installer files: {0}", "설치 파일을 준비할 수 없습니다: {0}");
        }
    }
}
