/*
 * Holds the client's Persian user-interface texts as constants and maps engine outcomes onto them.
 * For turns a VpnFailureKind into one of the error messages, and ForState turns a VpnState into a
 * status-line text. Both fall back to a general string for any value without a case, so an enum
 * member added later shows that fallback until a case is written for it. Error messages use "\n\n"
 * to separate the one-line cause from the advice that follows it.
 */
using IxteNor.Engine;

namespace IxteNor
{
    /// <summary>
    /// User-facing Persian text, kept in one place so the wording can be changed easily.
    /// Error texts say briefly what happened and what to do.
    /// </summary>
    public static class Strings
    {
        // Form
        public const string AppName          = "کلاینت VPN مؤسسه نمونه";
        /// <summary>
        /// Being const, each value is copied into every place that uses it at compile time, so a
        /// code change here needs a rebuild of those callers.
        /// </summary>
        public const string OrgName          = "مؤسسه نمونه";
        public const string Tagline          = "دسترسی امن به شبکه دانشگاه";
        public const string ProductName      = "IxteNor";
        public const string LabelUsername    = "نام کاربری";
        public const string LabelPassword    = "رمز عبور";
        public const string RememberUsername = "نام کاربری به خاطر سپرده شود";
        public const string ShowPassword     = "نمایش رمز عبور";
        public const string ButtonConnect    = "اتصال";
        public const string ButtonCancel     = "لغو";
        public const string ButtonDisconnect = "قطع اتصال";
        public const string ButtonDetails    = "جزئیات";
        public const string ButtonAbout      = "درباره";
        public const string ButtonClose      = "بستن";
        public const string ButtonReset      = "بازنشانی به حالت اولیه";
        public const string ResetTitle        = "بازنشانی برنامه";
        /// <summary>
        /// The folder and adapter names are written out inside the text rather than taken from
        /// TapAdapter.AdapterName, so renaming the adapter there means editing this sentence too.
        /// </summary>
        public const string ConfirmReset      = "همه تنظیمات و فایلهای برنامه (پوشه ZENNODEX-VPN) حذف و کارت شبکه مجازی ZENNODEX-VPN برداشته میشود. برنامه به حالت اولیه برمیگردد.\n\nادامه میدهید؟";
        public const string ResetWhileActive  = "این کار اتصال فعلی را قطع میکند.\n\n اتصال قطع و برنامه بازنشانی شود؟";
        public const string StResetting     = "در حال بازنشانی…";
        public const string StResetDone     = "بازنشانی انجام شد؛ آماده برای اتصال";
        public const string FooterCredit     = "By ZENNODEX Infrastructure team";
        // Placeholder hints for the input boxes
        public const string HintUsername     = "نام کاربری VPN خود را وارد کنید";
        public const string HintPassword     = "رمز عبور VPN خود را وارد کنید";

        // Status / progress line
        public const string StIdle            = "آماده برای اتصال";
        public const string StLaunching       = "در حال آماده‌سازی…";
        public const string StConnecting      = "در حال اتصال به سرور…";
        public const string StAuthenticating  = "در حال بررسی نام کاربری و رمز عبور…";
        public const string StAssigning       = "در حال دریافت تنظیمات شبکه…";
        public const string StConnected       = "متصل به شبکه دانشگاه";
        public const string StDisconnecting   = "در حال قطع اتصال…";
        public const string StStopped         = "اتصال قطع شد";
        public const string StFailed          = "اتصال برقرار نشد";
        /// <summary>
        /// Status text shown while the client tries again after virtual adapter creation has
        /// failed.
        /// </summary>
        public const string StRetryAdapter    = "کارت شبکه مجازی ساخته نشد؛ تلاش با روش دیگر…";
        /// <summary>
        /// Ends with a colon so that text following it on the same line reads as the saved
        /// location.
        /// </summary>
        public const string ReportSavedHint    = "فایل گزارش فنی روی دسکتاپ ذخیره شد:";
        /// <summary>
        /// Ends with a space so that an address can be appended to it directly.
        /// </summary>
        public const string IpPrefix         = "نشانی شما در شبکه: ";

        // Dialog titles
        public const string TitleError         = "خطا در اتصال";
        public const string TitleWrongCredentials = "نام کاربری یا رمز عبور نادرست";
        public const string TitleInfo          = "اطلاعات";
        public const string TitleDetails       = "جزئیات فنی";
        public const string TitleAbout         = "درباره برنامه";
        public const string TitleNoPassword    = "اطلاعات ناقص";

        // Buttons inside the details/about dialogs
        public const string BtnCopy            = "کپی متن";
        public const string BtnSave            = "ذخیره در فایل";
        public const string Copied              = "متن در حافظه کپی شد.";
        public const string NeedUsername        = "لطفاً نام کاربری خود را وارد کنید.";
        public const string NeedPassword        = "لطفاً رمز عبور خود را وارد کنید.";
        public const string AlreadyRunning      = "برنامه از قبل در حال اجراست.";
        public const string ConfirmExitWhileConnected = "اتصال VPN برقرار است. برنامه بسته شود و اتصال قطع گردد؟";
        public const string ConfirmExitTitle    = "بستن برنامه";

        // Errors
        public const string ErrWrongCredentials = "نام کاربری یا رمز عبور نادرست است.\n\nلطفاً اطلاعات حساب VPN خود را دوباره بررسی کنید و مجدداً تلاش نمایید.";
        public const string ErrServerUnreachable = "اتصال به سرور دانشگاه برقرار نشد.\n\nدسترسی خود به اینترنت را بررسی کنید و دوباره تلاش نمایید.";
        public const string ErrDns              = "نشانی سرور دانشگاه پیدا نشد.\n\nاتصال اینترنت یا تنظیمات DNS دستگاه خود را بررسی کنید.";
        public const string ErrTls              = "خطای امنیتی در ارتباط با سرور.\n\nممکن است شبکه‌ای که به آن متصل هستید اتصال VPN را محدود کرده باشد. با اتصال اینترنت دیگری امتحان کنید.";
        public const string ErrCert             = "گواهی امنیتی سرور معتبر نیست.\n\nاز آخرین نسخه برنامه استفاده کنید و در صورت تکرار موضوع را به پشتیبانی اطلاع دهید.";
        /// <summary>
        /// The longest message, because an adapter failure has several causes: a refused UAC
        /// prompt, or a security product or policy blocking driver installs. It points to the
        /// report file saved on the desktop, the same file ReportSavedHint refers to.
        /// </summary>
        public const string ErrAdapterFailed    = "کارت شبکه مجازی روی سیستم ساخته نشد.\n\nبرنامه برای برقراری اتصال یک کارت شبکه مجازی می‌سازد و نصب درایور آن به دسترسی مدیر نیاز دارد. اگر پنجره UAC را رد کرده‌اید، یک بار دیگر «اتصال» را بزنید و Yes را انتخاب کنید. اگر نرم‌افزارهای امنیتی یا سیاست‌های سازمانی نصب درایور شبکه را مسدود کنند این خطا رخ می‌دهد؛ در این صورت فایل گزارش فنی که روی دسکتاپ ذخیره می‌شود را برای پشتیبانی بفرستید.";
        public const string ErrAdapterInUse     = "کارت شبکه مجازی در حال استفاده است.\n\nاتصال‌های دیگر VPN را ببندید و دوباره تلاش کنید.";
        public const string ErrNeedAdmin        = "برای برقراری اتصال، دسترسی مدیر لازم است.\n\nدر پنجره تأیید ویندوز گزینه Yes را انتخاب کنید.";
        public const string ErrConfig           = "خطا در تنظیمات اتصال.\n\nفایل برنامه را از منبع اصلی دوباره تهیه کنید.";
        public const string ErrCrypto           = "الگوریتم رمزنگاری مشترکی با سرور پیدا نشد.\n\nاز آخرین نسخه برنامه استفاده کنید.";
        public const string ErrTimeout          = "زمان تلاش برای اتصال به پایان رسید.\n\nاتصال اینترنت خود را بررسی کنید و دوباره تلاش نمایید.";
        /// <summary>
        /// EngineMissing is presented to the user as a write-permission problem in the user folder,
        /// with running the program from another location as the advice.
        /// </summary>
        public const string ErrEngineMissing    = "فایل‌های داخلی برنامه پیدا نشد.\n\nامکان نوشتن فایل در پوشه کاربر وجود ندارد. فایل برنامه را در مسیر دیگری اجرا کنید.";
        public const string ErrUacDenied       = "دسترسی مدیر تأیید نشد.\n\nبرای برقراری اتصال باید در پنجره تأیید ویندوز گزینه Yes را انتخاب کنید.";
        public const string ErrGeneric          = "اتصال برقرار نشد.\n\nبرای اطلاعات بیشتر روی «جزئیات» بزنید.";
        public const string ErrUnknown          = "اتصال برقرار نشد.\n\nاگر تکرار شد، متن «جزئیات» را برای پشتیبانی ارسال کنید.";

        /// <summary>
        /// Notice for the bundled OpenVPN, which is licensed under GPLv2.
        /// </summary>
        public const string AboutGpl            = "این برنامه شامل نرم‌افزار OpenVPN است که تحت مجوز GPLv2 منتشر می‌شود.\nمتن کامل مجوز همراه برنامه ارائه شده است.";
        public const string AboutRights         = "© مؤسسه نمونه — کلیه حقوق محفوظ است.";
        public const string AboutSupport        = "در صورت بروز مشکل با پشتیبانی فناوری اطلاعات دانشگاه تماس بگیرید.";

        /// <summary>
        /// Each listed VpnFailureKind has its own message, so adding a kind without a case here
        /// shows ErrUnknown.
        /// </summary>
        public static string For(VpnFailureKind kind)
        {
            switch (kind)
            {
                // WrongCredentials also has its own dialog title, TitleWrongCredentials, kept
                // apart from the general TitleError.
                case VpnFailureKind.WrongCredentials:   return ErrWrongCredentials;
                case VpnFailureKind.ServerUnreachable:  return ErrServerUnreachable;
                case VpnFailureKind.DnsFailure:         return ErrDns;
                case VpnFailureKind.TlsError:           return ErrTls;
                case VpnFailureKind.CertError:          return ErrCert;
                case VpnFailureKind.AdapterFailed:      return ErrAdapterFailed;
                case VpnFailureKind.AdapterInUse:       return ErrAdapterInUse;
                case VpnFailureKind.NeedAdmin:          return ErrNeedAdmin;
                case VpnFailureKind.ConfigError:        return ErrConfig;
                case VpnFailureKind.CryptoMismatch:     return ErrCrypto;
                case VpnFailureKind.Timeout:            return ErrTimeout;
                case VpnFailureKind.EngineMissing:      return ErrEngineMissing;
                case VpnFailureKind.UacDenied:          return ErrUacDenied;
                // ErrGeneric and ErrUnknown share their first paragraph; the generic one points to
                // the Details button and the unknown one asks the user to send the details text to
                // support.
                case VpnFailureKind.OtherFatal:         return ErrGeneric;
                default:                                return ErrUnknown;
            }
        }

        /// <summary>
        /// Every state without a case, including an initial idle one, falls to StIdle, so the
        /// status line is never empty.
        /// </summary>
        public static string ForState(VpnState state)
        {
            switch (state)
            {
                case VpnState.Launching:        return StLaunching;
                case VpnState.Connecting:       return StConnecting;
                case VpnState.Authenticating:   return StAuthenticating;
                case VpnState.AssigningAddress: return StAssigning;
                case VpnState.Connected:        return StConnected;
                case VpnState.Disconnecting:    return StDisconnecting;
                case VpnState.Stopped:          return StStopped;
                case VpnState.Failed:           return StFailed;
                default:                        return StIdle;
            }
        }
    }
}
