/*
 * Switches the desktop interface between Arabic and English and translates text in both
 * directions. In English mode it turns Arabic strings into English through an embedded catalog,
 * trying an exact match, then a capped cache, then whole-word phrase replacement. In Arabic mode
 * it turns known English service and error messages back into Arabic. SetLanguage updates the
 * shared flow-direction resource, can save the choice, and walks every open window to re-coerce
 * localized controls and flip right-to-left layouts. Initialize and SetLanguage both write into
 * the WPF Application's resources, so they need that Application to exist first.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bravivia.Desktop;

internal static class L
{
    /// <summary>
    /// Starts as Arabic. Only Initialize and SetLanguage change it, and both keep it to "ar" or
    /// "en".
    /// </summary>
    public static string Language { get; private set; } = "ar";
    public static bool IsEnglish => Language == "en";
    /// <summary>
    /// Flow and Alignment are worked out from Language on every read, so code that reads them after
    /// a switch gets the new direction without being notified.
    /// </summary>
    public static FlowDirection Flow => IsEnglish ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
    public static TextAlignment Alignment => IsEnglish ? TextAlignment.Left : TextAlignment.Right;
    /// <summary>
    /// Preference file under the per-user local application data folder. It holds the language code
    /// as a JSON string, e.g. "en" with its quotes.
    /// </summary>
    private static string PreferencesPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bravivia", "language.json");
    /// <summary>
    /// Catalog keyed by Arabic text with English values. It must stay declared before Phrases,
    /// because static field initializers run in textual order and Phrases is built from it.
    /// </summary>
    private static readonly Dictionary<string, string> English = LoadCatalog();
    /// <summary>
    /// Keys under four characters are left out, so short fragments are only ever matched exactly.
    /// The rest are ordered longest first, so a long phrase is replaced before a shorter phrase
    /// inside it can split it.
    /// </summary>
    private static readonly (string Arabic, string English)[] Phrases = English.Where(x => x.Key.Length >= 4).OrderByDescending(x => x.Key.Length).Select(x => (x.Key, x.Value)).ToArray();
    /// <summary>
    /// Holds composed English results only for texts that needed phrase replacement; exact catalog
    /// hits never enter it.
    /// </summary>
    private static readonly Dictionary<string, string> Cache = new(StringComparer.Ordinal);
    /// <summary>
    /// English-to-Arabic table used only in Arabic mode, for messages that arrive in English. Keys
    /// are matched as substrings, so a key that forms the start of a longer message still localises
    /// that leading part.
    /// </summary>
    private static readonly Dictionary<string, string> AccessErrors = new(StringComparer.Ordinal)
    {
        ["Enter your company code and the main computer's local IP address."] = "أدخل رمز الشركة وعنوان IP المحلي للجهاز الرئيسي.",
        ["An administrator must connect this Windows terminal first."] = "يجب أن يربط المدير جهاز نقطة البيع هذا أولاً.",
        ["The main-computer connection does not match this company account."] = "اتصال الجهاز الرئيسي لا يطابق حساب هذه الشركة.",
        ["The main computer has a different company or account. Refresh its cloud synchronization first."] = "الشركة أو الحساب على الجهاز الرئيسي مختلف. حدّث مزامنته السحابية أولاً.",
        ["Select a paired local-network company."] = "اختر شركة مرتبطة عبر الشبكة المحلية.",
        ["The main computer connection changed. Close and reconnect this LAN company before continuing."] = "تغيّر اتصال الجهاز الرئيسي. أغلق الشركة وأعد ربطها عبر الشبكة قبل المتابعة.",
        ["Online access was denied for this account. Sign in online with your current password before using offline access."] = "رُفض دخول هذا الحساب عبر الإنترنت. سجّل الدخول بكلمة مرورك الحالية عبر الإنترنت قبل العمل دون اتصال.",
        ["This account must sign in online once on this terminal before working during an internet outage."] = "يجب تسجيل دخول هذا الحساب عبر الإنترنت مرة واحدة على هذا الجهاز قبل العمل أثناء انقطاع الإنترنت.",
        ["Choose this computer's registered hybrid company."] = "اختر الشركة الهجينة المسجلة على هذا الجهاز.",
        ["Only a company administrator can enable the main computer."] = "مدير الشركة وحده يستطيع تفعيل الجهاز الرئيسي.",
        ["Pair this terminal with the registered main computer before opening the company."] = "اربط جهاز نقطة البيع بالجهاز الرئيسي المسجل قبل فتح الشركة.",
        ["The selected server is not the paired company database. No data was changed."] = "الخادم المحدد لا يطابق قاعدة الشركة المرتبطة. لم تتغير أي بيانات.",
        ["This terminal's authorization is invalid, expired or belongs to another account. Sign in online again; saved work is preserved."] = "صلاحية هذا الجهاز غير صالحة أو منتهية أو تخص حساباً آخر. سجّل الدخول عبر الإنترنت مجدداً؛ يبقى عملك المحفوظ كما هو.",
        ["Choose a local-network IP address belonging to this computer."] = "اختر عنوان IP للشبكة المحلية يخص هذا الجهاز.",
        ["Close open Bravivia companies on this computer before enabling LAN access. Their data and pending work are preserved."] = "أغلق شركات ميزان المفتوحة على هذا الجهاز قبل تفعيل الشبكة المحلية. تبقى البيانات والعمل المعلّق محفوظين.",
        ["Close Bravivia on all connected POS computers before updating the main computer. Company data and pending work are preserved."] = "أغلق ميزان على جميع أجهزة نقطة البيع المتصلة قبل تحديث الجهاز الرئيسي. تبقى بيانات الشركة والعمل المعلّق محفوظين.",
        ["Only this computer's registered hybrid company can be shared."] = "يمكن مشاركة الشركة الهجينة المسجلة على هذا الجهاز فقط.",
        ["Enable this main computer's LAN address first."] = "فعّل عنوان الشبكة المحلية لهذا الجهاز الرئيسي أولاً.",
        ["Local-network enrollment is not enabled on this server yet."] = "ربط أجهزة الشبكة المحلية غير مفعّل على الخادم بعد.",
        ["Enable local-network access on the main computer first, then enter its IP address here."] = "فعّل الشبكة المحلية على الجهاز الرئيسي أولاً من تبويب «هذا هو الجهاز الرئيسي»، ثم أدخل عنوان IP الصحيح هنا.",
        ["An administrator must connect this trusted Windows terminal first. Staff can then sign in with their own accounts."] = "يجب أن يربط المدير جهاز Windows الموثوق أولاً. بعدها يدخل الموظفون بحساباتهم المعتادة.",
        ["Another registered main computer already uses this address for this company."] = "يوجد جهاز رئيسي آخر مسجل يستخدم هذا العنوان للشركة نفسها.",
        ["The main computer is no longer authorized for this company."] = "لم يعد الجهاز الرئيسي مخوّلاً للوصول إلى هذه الشركة.",
        ["Renew the main computer's online authorization first."] = "جدّد صلاحية الجهاز الرئيسي عبر الإنترنت أولاً.",
        ["Sign in online to authorize this terminal."] = "سجّل الدخول عبر الإنترنت لتفعيل صلاحية هذا الجهاز.",
        ["Barcode labels"] = "ملصقات الباركود",
        ["Generate barcode"] = "توليد باركود",
        ["Replace the entered barcode?"] = "استبدال الباركود المدخل؟",
        ["Existing printed labels keep their old code."] = "تبقى الملصقات المطبوعة برمزها القديم.",
        ["Print barcode labels after saving"] = "طباعة ملصقات الباركود بعد الحفظ",
        ["Sync this product before printing labels."] = "زامن هذا الصنف قبل طباعة الملصقات.",
        ["Choose the size loaded in your printer. One page equals one label."] = "اختر مقاس الملصق الموجود في الطابعة. كل صفحة تعادل ملصقًا واحدًا.",
        ["Size preset"] = "مقاس جاهز",
        ["Custom"] = "مخصص",
        ["Width (mm)"] = "العرض (مم)",
        ["Height (mm)"] = "الارتفاع (مم)",
        ["Margin (mm)"] = "الهامش (مم)",
        ["Copies"] = "النسخ",
        ["Product name"] = "اسم الصنف",
        ["Selling price (before tax)"] = "سعر البيع (قبل الضريبة)",
        ["Use the same paper size and actual size (100%) in printer settings. Install a compatible driver or Android print service. Bluetooth support depends on that service."] = "اختر مقاس الورق نفسه والحجم الفعلي (100%) في إعدادات الطابعة. ثبّت تعريفًا متوافقًا أو خدمة طباعة لأندرويد. يعتمد دعم البلوتوث على تلك الخدمة.",
        ["Labels use saved product data. Connect to prepare or print labels."] = "تستخدم الملصقات بيانات الصنف المحفوظة. اتصل بالإنترنت لتحضير الملصقات أو طباعتها.",
        ["Preview labels"] = "معاينة الملصقات",
        ["Print labels"] = "طباعة الملصقات",
        ["Choose a label 25–110 mm wide, 15–150 mm high, 203/300/600 DPI, 1–200 copies and a 1–5 mm margin."] = "اختر عرضًا بين 25 و110 مم وارتفاعًا بين 15 و150 مم ودقة 203 أو 300 أو 600 ونُسخًا بين 1 و200 وهامشًا بين 1 و5 مم.",
        ["Save a barcode on this product before printing labels."] = "احفظ باركودًا لهذا الصنف قبل طباعة الملصقات.",
        ["Code 128 labels require a barcode of 1–100 printable English letters, digits or symbols."] = "يتطلب ملصق Code 128 رمزًا من 1 إلى 100 حرف إنجليزي أو رقم أو رمز قابل للطباعة.",
        ["This barcode is too wide for the selected label. Choose a wider label; the barcode will not be squeezed or clipped."] = "هذا الباركود أعرض من الملصق المحدد. اختر ملصقًا أعرض للحفاظ على وضوح الرمز دون ضغط أو قص.",
        ["The label is too short. Increase its height or hide the product name/price."] = "الملصق قصير جدًا. زد ارتفاعه أو أخفِ اسم الصنف أو سعره.",
        ["Could not generate an unused barcode. Try again."] = "تعذر توليد باركود غير مستخدم. حاول مجددًا.",
        ["Activate this product before printing sale labels."] = "فعّل هذا الصنف قبل طباعة ملصقات البيع.",
        ["Save this barcode on the selected product before printing labels."] = "احفظ هذا الباركود للصنف المحدد قبل طباعة الملصقات.",

        ["All categories"] = "كل التصنيفات", ["Group by category"] = "تجميع حسب التصنيف", ["Category summary"] = "ملخص التصنيفات",
        ["Category totals include returns. Quantities with different units are not added together."] = "تشمل مجاميع التصنيفات المرتجعات. لا تُجمع كميات الوحدات المختلفة معًا.",
        ["Some older returns have no item allocation and are excluded from this report."] = "بعض المرتجعات القديمة لا تحفظ تفاصيل الأصناف ولا تدخل في هذا التقرير.",
        ["Number of movements"] = "عدد الحركات",
        ["The device clock could not be verified. Connect to the internet and sign in again. Your saved work is preserved."] = "تعذر التحقق من ساعة الجهاز. اتصل بالإنترنت وسجّل الدخول مجددًا. عملك المحفوظ لم يتغير.",
        ["The device clock moved backwards. Correct the date and time, connect to the internet, and sign in again. Your saved work is preserved."] = "أُعيدت ساعة الجهاز إلى الخلف. صحح التاريخ والوقت، واتصل بالإنترنت وسجّل الدخول مجددًا. عملك المحفوظ لم يتغير.",
        ["The device date and time differ from the server. Correct them and sign in again. Your saved work is preserved."] = "يختلف تاريخ الجهاز ووقته عن الخادم. صححهما وسجّل الدخول مجددًا. عملك المحفوظ لم يتغير.",
        ["Connect to the internet and sign in with your company password to verify offline access. Your saved work is preserved."] = "اتصل بالإنترنت وسجّل الدخول بكلمة مرور الشركة للتحقق من صلاحية العمل دون اتصال. عملك المحفوظ لم يتغير.",
        ["Offline authorization expired. Connect to renew access. Your saved work is preserved."] = "انتهت صلاحية العمل دون اتصال. اتصل بالإنترنت لتجديدها. عملك المحفوظ لم يتغير.",
        ["Connect a registered company with an active trial or subscription to use sales and accounting. Your existing local data remains available for backup and migration."] = "اربط شركة مسجلة ضمن تجربة أو اشتراك ساري لاستخدام البيع والمحاسبة. تبقى بياناتك المحلية متاحة للنسخ الاحتياطي والنقل.",
        ["The installation's company binding is missing. Connect and verify access; saved work is preserved."] = "ربط هذه النسخة بالشركة غير متوفر. اتصل بالإنترنت وتحقق من الصلاحية؛ العمل المحفوظ لم يتغير.",
        ["The saved cloud session belongs to another user. Sign in again."] = "تعود الجلسة السحابية المحفوظة إلى مستخدم آخر. سجّل الدخول مجددًا.",
        ["Sign in before opening this company."] = "سجّل الدخول قبل فتح هذه الشركة.",
        ["Connect this registered company through https://almizan.app to verify its trial or subscription. Custom database connections remain available for recovery."] = "اربط الشركة المسجلة عبر https://portal.example للتحقق من التجربة أو الاشتراك. تبقى اتصالات قواعد البيانات الخاصة متاحة للاستعادة.",
        ["Offline authorization expired. Connect to renew access."] = "انتهت صلاحية العمل دون اتصال. اتصل بالإنترنت لتجديدها.",
        ["This sign-in belongs to another company or device. Open the company this connection was made for."] = "تسجيل الدخول هذا يخص شركة أو جهازًا آخر. افتح الشركة التي أُنشئ لها هذا الاتصال.",
        ["Enter the HTTPS address of the online service."] = "أدخل عنوان HTTPS للخدمة عبر الإنترنت.",
        ["The online service refused the request ("] = "رفضت الخدمة عبر الإنترنت الطلب (",
        ["The online sign-in response was empty."] = "وصل رد تسجيل الدخول عبر الإنترنت فارغًا.",
        ["The online service sent no plan."] = "لم ترسل الخدمة عبر الإنترنت أي خطة.",
        ["The online service sent no registration."] = "لم ترسل الخدمة عبر الإنترنت بيانات التسجيل.",
        ["The online service sent no subscription."] = "لم ترسل الخدمة عبر الإنترنت بيانات الاشتراك.",
        ["The online service sent no checkout."] = "لم ترسل الخدمة عبر الإنترنت صفحة الدفع.",
        ["The checkout address does not belong to the online service."] = "عنوان صفحة الدفع لا يتبع الخدمة عبر الإنترنت.",
        ["The online service did not register this computer as a device of the company."] = "لم تسجل الخدمة عبر الإنترنت هذا الجهاز ضمن أجهزة الشركة.",
        ["The downloaded company could not be verified."] = "تعذر التحقق من بيانات الشركة التي نُزّلت.",
        ["The online service sent no accounts."] = "لم ترسل الخدمة عبر الإنترنت حسابات المستخدمين.",
        ["The online service sent no upload receipt."] = "لم ترسل الخدمة عبر الإنترنت إيصال الرفع.",
        ["The online service sent no changes."] = "لم ترسل الخدمة عبر الإنترنت التغييرات.",
        ["Synchronization conflict."] = "تعارض في المزامنة.",
        ["Sign in as the operation's actor before publishing it."] = "سجّل الدخول بحساب منفّذ العملية قبل نشرها.",
        ["Invalid company identity."] = "هوية الشركة غير صالحة.",
        ["Database names use 1–64 English letters, digits or underscores."] = "يتكون اسم قاعدة البيانات من 1 إلى 64 حرفًا إنجليزيًا أو رقمًا أو شرطة سفلية.",
        // A message and the longer one it begins come longest first, so the longer is replaced whole.
        ["The local database server could not be prepared: "] = "تعذر تجهيز خادم قاعدة البيانات المحلي: ",
        ["The local database server could not be prepared."] = "تعذر تجهيز خادم قاعدة البيانات المحلي.",
        ["The local database server did not start. See "] = "لم يبدأ خادم قاعدة البيانات المحلي. راجع ",
        ["The local database server did not start."] = "لم يبدأ خادم قاعدة البيانات المحلي.",
        ["The local database server did not stop."] = "لم يتوقف خادم قاعدة البيانات المحلي.",
        ["Empty protected file: "] = "ملف محمي فارغ: "
    };
    /// <summary>
    /// Remembers, per element and without keeping the element alive, the local flow direction and
    /// TextBlock alignment seen the first time Apply met it. Later switches compare against this
    /// first record. An element designed right-to-left flips to left-to-right in English and back
    /// again in Arabic, while one designed left-to-right is never touched.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, Layout> Layouts = new();

    /// <summary>
    /// Alignment is null for any element that is not a TextBlock.
    /// </summary>
    private sealed record Layout(FlowDirection Direction, TextAlignment? Alignment);

    private static Dictionary<string, string> LoadCatalog()
    {
        // A missing resource stream or a JSON null body both give an empty catalog. Malformed JSON
        // is not caught here, so it fails the first use of this class.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Bravivia.Desktop.Localization.en.json");
        return stream is null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }

    /// <summary>
    /// With smoke set, the saved preference is not read and the language stays at its current
    /// value, which is Arabic on first start. The resource is set either way.
    /// </summary>
    public static void Initialize(bool smoke = false)
    {
        if (!smoke)
        {
            // Any stored value other than the JSON string "en", including null or another code,
            // falls back to Arabic.
            try { Language = JsonSerializer.Deserialize<string>(File.ReadAllText(PreferencesPath)) == "en" ? "en" : "ar"; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
        }
        // Set after Language so that views bound to this resource get the matching direction.
        Application.Current.Resources["UiFlowDirection"] = Flow;
    }

    /// <summary>Some callers name persist save.</summary>
    public static void SetLanguage(string language, bool persist = true, bool? save = null)
    {
        // When save is given it overrides persist; e.g. SetLanguage("en", persist: true, save:
        // false) does not write the file.
        persist = save ?? persist;
        // Checked before any state changes, so an unsupported code leaves the language, the
        // resource and the file as they were.
        if (language is not ("ar" or "en")) throw new ArgumentException("Unsupported language.", nameof(language));
        Language = language;
        Application.Current.Resources["UiFlowDirection"] = Flow;
        if (persist)
        {
            // The folder is created first because WriteAllText does not create missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath)!);
            File.WriteAllText(PreferencesPath, JsonSerializer.Serialize(language));
        }
        // Every open window has its visual tree re-applied and its title passed through T again.
        foreach (Window window in Application.Current.Windows)
        {
            Apply(window);
            // In English mode an Arabic title is translated through the catalog. In Arabic mode
            // only titles that contain AccessErrors keys change.
            window.Title = T(window.Title);
        }
    }

    /// <summary>
    /// The direction depends on Language. In Arabic mode, English AccessErrors keys become Arabic.
    /// In English mode, Arabic text becomes English. Null or empty input is returned as given.
    /// </summary>
    public static string T(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        if (!IsEnglish)
        {
            // Replaces each English key, longest first and only as whole words, wherever it appears,
            // so messages with extra wording around them are still localised.
            foreach (var entry in AccessErrors.Where(x => text.Contains(x.Key, StringComparison.Ordinal)).OrderByDescending(x => x.Key.Length)) text = Regex.Replace(text, (char.IsLetterOrDigit(entry.Key[0]) ? "(?<![\\p{L}\\p{N}_])" : "") + Regex.Escape(entry.Key) + (char.IsLetterOrDigit(entry.Key[^1]) ? "(?![\\p{L}\\p{N}_])" : ""), _ => entry.Value);
            return text;
        }
        // Text with no character in the Arabic Unicode block U+0600–U+06FF is treated as already
        // English and skips lookup and caching.
        if (!text.Any(c => c is >= '\u0600' and <= '\u06ff')) return text;
        // An exact catalog hit is returned before any phrase work and is not copied into the
        // cache.
        if (English.TryGetValue(text, out var exact)) return exact;
        if (Cache.TryGetValue(text, out var cached)) return cached;
        var translated = text;
        foreach (var (arabic, target) in Phrases)
        {
            // A cheap ordinal check that avoids building a regex for phrases that do not occur in
            // the text as rewritten so far.
            if (!translated.Contains(arabic, StringComparison.Ordinal)) continue;
            // Arabic letters count as \p{L}, so a phrase is not replaced when it sits inside a
            // longer Arabic word. The boundary test is dropped at ends that are spaces or
            // punctuation.
            var prefix = char.IsLetterOrDigit(arabic[0]) ? "(?<![\\p{L}\\p{N}_])" : "";
            var suffix = char.IsLetterOrDigit(arabic[^1]) ? "(?![\\p{L}\\p{N}_])" : "";
            translated = Regex.Replace(translated, prefix + Regex.Escape(arabic) + suffix, _ => target);
        }
        // Once 10000 entries are stored, no new ones are added but existing ones are still served.
        // Texts past the cap are recomputed on every call.
        if (Cache.Count < 10000) Cache[text] = translated;
        return translated;
    }

    /// <summary>
    /// Walks the visual tree depth first from the given element.
    /// </summary>
    private static void Apply(DependencyObject element)
    {
        // Re-runs the registered coercion of Text and Content on these controls, so any
        // language-dependent coercion on them is evaluated again.
        if (element is LocalizedTextBlock localizedText) localizedText.CoerceValue(TextBlock.TextProperty);
        if (element is LocalizedButton localizedButton) localizedButton.CoerceValue(ContentControl.ContentProperty);
        // Only elements with a locally set FlowDirection are handled; the others inherit it from
        // an ancestor.
        if (element is FrameworkElement f && f.ReadLocalValue(FrameworkElement.FlowDirectionProperty) is FlowDirection direction)
        {
            // The first call for an element stores what the element had at that moment, and
            // GetValue returns that same record later. The already-switched value is therefore
            // never recorded.
            var layout = Layouts.GetValue(f, _ => new(direction, f is TextBlock t ? t.TextAlignment : null));
            if (layout.Direction == FlowDirection.RightToLeft)
            {
                f.FlowDirection = Flow;
                // Only TextBlocks first seen right-aligned are changed. In English such a block
                // becomes Left, and it returns to Right when Arabic is chosen again.
                if (f is TextBlock t && layout.Alignment == TextAlignment.Right) t.TextAlignment = Alignment;
            }
        }
        // Children are visited whether or not the parent changed, so nested elements with their
        // own local direction are reached too.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++) Apply(VisualTreeHelper.GetChild(element, i));
    }

    /// <summary>
    /// Both text and caption go through T, so in English mode the default Arabic caption is shown
    /// translated when the catalog has it.
    /// </summary>
    public static MessageBoxResult Message(string text, string caption = "ميزان", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
        => MessageBox.Show(T(text), T(caption), buttons, icon);

    /// <summary>
    /// The optional callback runs only after a real language change, once SetLanguage has saved the
    /// choice and updated the open windows.
    /// </summary>
    public static ComboBox LanguagePicker(Action? changed = null)
    {
        // SelectedValue is set in the initializer before the handler is attached, so building the
        // picker raises no change. Its left-to-right direction is a local value, so Apply records
        // it as left-to-right and never flips it.
        var picker = new ComboBox
        {
            ItemsSource = new[] { new Choice("ar", "العربية"), new Choice("en", "English") },
            SelectedValuePath = "Value",
            SelectedValue = Language,
            Width = 130,
            MinHeight = 38,
            FlowDirection = FlowDirection.LeftToRight
        };
        // Stable identifier for UI automation lookups.
        AutomationProperties.SetAutomationId(picker, "LanguageSelector");
        picker.SelectionChanged += (_, _) =>
        {
            // Skips the change when the selected code already equals the active language, so
            // nothing is saved or re-applied.
            if (picker.SelectedValue is string language && language != Language)
            {
                SetLanguage(language);
                changed?.Invoke();
            }
        };
        return picker;
    }
}
