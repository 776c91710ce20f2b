/*
 * Holds the updater's user-facing text in two fixed tables, Hebrew and English, plus two parallel
 * arrays of tips. A caller picks a table with For, which returns English only for exactly "en" and
 * Hebrew for anything else, then reads text through the indexer by key. The indexer never throws
 * for an unknown non-null key; it hands the key back, so a missing translation shows up on screen
 * as its raw key. Several entries carry numbered {0}/{1} placeholders left unfilled here, and each
 * table carries its own Rtl flag so a language and its reading direction always travel together.
 */
using System.Collections.Generic;

namespace CalreLio.Updater
{
    /// <summary>
    /// The constructor is private and is called only by the two static fields below, so Hebrew and
    /// English are the only instances. The map is private and only read through the indexer, so a
    /// table's text cannot change after static initialization. Consumers share these two objects
    /// rather than creating their own.
    /// </summary>
    public sealed class Strings
    {
        /// <summary>
        /// True only for the Hebrew table and false for English. It is set in the same constructor
        /// call as the map, so the direction cannot disagree with the language of the text it
        /// belongs to.
        /// </summary>
        public readonly bool Rtl;
        /// <summary>
        /// Maps a key to translated text. Both tables hold the same keys, so a key that resolves in
        /// one resolves in the other. The dictionary uses the default string comparer, so lookups
        /// are ordinal and case-sensitive: "Title" does not find "title".
        /// </summary>
        private readonly Dictionary<string, string> _map;
        /// <summary>
        /// Falls back to the key itself when the entry is absent, so this["err_foo"] returns
        /// "err_foo" instead of throwing. A null key is the exception: Dictionary.TryGetValue
        /// throws ArgumentNullException for it rather than falling back.
        /// </summary>
        public string this[string key] { get { string v; return _map.TryGetValue(key, out v) ? v : key; } }

        /// <summary>
        /// Uses the same selection rule as ReleaseInfo.NotesFor: only the exact lowercase string
        /// "en" selects English. "EN", "en-US", an empty string and null all get Hebrew. It returns
        /// one of the shared static instances and never builds a new one.
        /// </summary>
        public static Strings For(string lang) { return lang == "en" ? English : Hebrew; }

        /// <summary>
        /// Stores the given map reference as is, without copying it. The static initializers below
        /// create each dictionary inline, so each Strings object holds the only reference to its
        /// map.
        /// </summary>
        private Strings(bool rtl, Dictionary<string, string> map) { Rtl = rtl; _map = map; }

        /// <summary>
        /// The default table, returned by For for every language except "en", with Rtl set to true.
        /// Several entries take placeholders. sub_done and up_to_date_msg take a version as {0}.
        /// st_retry takes the attempt number and the attempt limit as {0} and {1}. err_install
        /// takes an install code, and err_version takes the expected version and the version still
        /// running. err_install_1223 is a separate message for install code 1223, the code Windows
        /// uses when its permission prompt is dismissed. Each code UpdateError.Classify creates,
        /// prefixed with "err_", has an entry here. demo_notes holds three bullet lines separated
        /// by \n.
        /// </summary>
        public static readonly Strings Hebrew = new Strings(true, new Dictionary<string, string> {
            {"window","עדכון גרסה - CalreLio"},
            {"title","עדכון גרסה"},
            {"sub","גרסה חדשה זמינה. התהליך אוטומטי ולוקח דקה בערך."},
            {"title_working","מעדכן..."},
            {"sub_working","אפשר להשאיר את החלון פתוח ולחזור אליו."},
            {"title_done","העדכון הושלם"},
            {"sub_done","האפליקציה מעודכנת לגרסה {0}."},
            {"title_failed","העדכון לא הושלם"},
            {"sub_failed","משהו נעצר באמצע. הגרסה הקיימת שלך לא נפגעה."},
            {"checking","בודק אם יש גרסה חדשה..."},
            {"up_to_date","האפליקציה כבר מעודכנת"},
            {"up_to_date_msg","אתה על הגרסה האחרונה ({0}). אין מה לעדכן."},
            {"whats_new","מה חדש"},
            {"how","מה קורה עכשיו"},
            {"how_1","מורידים את הגרסה החדשה."},
            {"how_2","בודקים שהיא הגיעה שלמה."},
            {"how_3","מתקינים - האפליקציה נסגרת לרגע."},
            {"how_4","האפליקציה נפתחת מחדש, מעודכנת ומוכנה."},
            {"size","גודל ההורדה:"},
            {"accept","קראתי ואני מאשר את תנאי השימוש, מדיניות הפרטיות והצהרת הנגישות"},
            {"doc_terms","תנאי שימוש"},
            {"doc_privacy","מדיניות פרטיות"},
            {"doc_accessibility","הצהרת נגישות"},
            {"doc_loading","טוען את המסמך..."},
            {"doc_error","לא הצלחנו לטעון את המסמך. אפשר לקרוא אותו באתר."},
            {"got_it","הבנתי"},
            {"start","התחל עדכון"},
            {"later","מאוחר יותר"},
            {"close","סגור"},
            {"minimize","מזער"},
            {"retry","נסה שוב"},
            {"close_app_now","סגור את האפליקציה והתקן"},
            {"start_app","הפעל את האפליקציה"},
            {"step_download","הורדה"},
            {"step_verify","אימות"},
            {"step_install","התקנה"},
            {"step_done","סיום"},
            {"st_download","מוריד את הגרסה החדשה..."},
            {"st_verify","בודק שהכול הגיע שלם..."},
            {"st_wait_exit","ממתין לסגירת האפליקציה..."},
            {"st_install","מתקין את הגרסה החדשה. זה השלב הארוך - אל תכבה את המחשב."},
            {"st_close_app","סגרו את CalreLio כדי להמשיך - ההתקנה ממתינה לכך."},
            {"st_check","כמעט סיימנו..."},
            {"st_done","מוכן."},
            {"st_slow","ההתקנה לוקחת יותר זמן מהרגיל. היא עדיין רצה - נא לא לכבות את המחשב."},
            {"dont_close","אפשר להשאיר את זה רץ ברקע. האפליקציה תיפתח לבד בסוף."},
            {"cant_close","ההתקנה פועלת כרגע ואי אפשר לסגור באמצע. עוד רגע וזה נגמר."},
            {"tip_label","טיפ"},
            {"cancel","ביטול"},
            {"st_retry","החיבור נקטע. מנסה שוב - ניסיון {0} מתוך {1}..."},
            {"err_offline","אין חיבור לאינטרנט, או שלא הצלחנו למצוא את השרת. בדוק את החיבור ונסה שוב."},
            {"err_connection","החיבור לשרת נקטע. זה קורה בדרך כלל כשהקו לא יציב - נסה שוב, ההורדה תמשיך מהנקודה שבה נעצרה."},
            {"err_timeout","החיבור איטי מדי או תקוע. נסה שוב, ואם זה חוזר - בדוק את חיבור האינטרנט."},
            {"err_tls","החיבור המאובטח לשרת נחסם. בדרך כלל זה אנטי-וירוס או רשת ארגונית שמסננים תעבורה, או שעון מערכת שגוי."},
            {"err_notfound","קובץ העדכון לא נמצא בשרת. ייתכן שהגרסה הוסרה - נסה שוב מאוחר יותר."},
            {"err_server","השרת שלנו לא זמין כרגע. נסה שוב בעוד כמה דקות."},
            {"err_http","השרת החזיר תשובה לא צפויה. נסה שוב מאוחר יותר."},
            {"err_disk_full","אין מספיק מקום פנוי בדיסק להורדה ולהתקנה. פנה מקום ונסה שוב."},
            {"err_disk","לא הצלחנו לכתוב את הקובץ לדיסק. בדוק הרשאות ומקום פנוי."},
            {"err_cancelled","העדכון בוטל."},
            {"err_still_running","האפליקציה עדיין פתוחה, וההתקנה לא יכולה להחליף קבצים שנמצאים בשימוש. סגרו את CalreLio לגמרי ונסו שוב."},
            {"err_missing","קובץ ההתקנה נעלם לפני שהספקנו להריץ אותו. בדרך כלל זה אנטי-וירוס שהסיר אותו - נסה שוב, ואם זה חוזר התקן ידנית מהאתר."},
            {"err_corrupt","הקובץ שהתקבל אינו תקין - כנראה משהו השתבש בהורדה. הקובץ נמחק, אפשר לנסות שוב וההורדה תתחיל מחדש."},
            {"err_exec","Windows לא הצליח להריץ את קובץ ההתקנה. לרוב תוכנת אנטי-וירוס חוסמת אותו - כדאי לנסות שוב, ואם זה חוזר להוריד את האפליקציה מהאתר."},
            {"err_unknown","משהו נכשל בתהליך. הגרסה הקיימת שלך לא נפגעה."},
            {"err_check","לא הצלחנו לבדוק אם יש עדכון. בדוק את החיבור לאינטרנט."},
            {"err_download","ההורדה נכשלה."},
            {"err_install","ההתקנה נכשלה (קוד {0})."},
            {"err_install_1223","ביטלת את בקשת ההרשאה של Windows, אז ההתקנה לא רצה."},
            {"err_version","ציפינו לגרסה {0} אבל אחרי ההתקנה עדיין רצה {1}."},
            {"manual_title","אפשר להתקין ידנית - זה תמיד עובד"},
            {"manual_text","היכנסו לאתר שלנו מכל דפדפן, הורידו את הגרסה החדשה והריצו אותה. ההתקנה שומרת על ההגדרות והנתונים שלכם, ואין צורך להסיר קודם את הגרסה הקיימת."},
            {"manual_open","פתח את האתר"},
            {"manual_copy","העתק כתובת"},
            {"manual_copied","הכתובת הועתקה"},
            {"failed_hint","אפשר לנסות שוב, או להוריד את הגרסה החדשה ידנית מהאתר. הגרסה הקיימת ממשיכה לעבוד כרגיל."},
            {"demo_band","הדגמה בלבד - לא מוריד ולא מתקין כלום"},
            {"demo_notes","• זו הדגמה של אשף העדכון, כדי שאפשר יהיה לראות אותו בלי לחכות לגרסה חדשה.\n• כל השלבים מוצגים לפי הסדר האמיתי, אבל שום קובץ לא יורד ושום דבר לא מותקן.\n• האפליקציה לא תיסגר ולא תוחלף."
            },
        });

        /// <summary>
        /// Rtl is false for this table. It holds the same keys in the same order as the Hebrew
        /// table, so the two can be compared line by line. When adding a key, add it to both
        /// tables; otherwise the language without it shows the bare key through the indexer.
        /// Placeholders must match as well. If one language uses {1} and the other does not, the
        /// same arguments give different detail. A placeholder number beyond the arguments supplied
        /// makes string.Format throw FormatException.
        /// </summary>
        public static readonly Strings English = new Strings(false, new Dictionary<string, string> {
            {"window","Update - CalreLio"},
            {"title","Software update"},
            {"sub","A new version is available. This is automatic and takes about a minute."},
            {"title_working","Updating..."},
            {"sub_working","You can leave this window open and come back to it."},
            {"title_done","Update complete"},
            {"sub_done","The app is now on version {0}."},
            {"title_failed","Update did not finish"},
            {"sub_failed","Something stopped partway. Your existing version is untouched."},
            {"checking","Checking for a new version..."},
            {"up_to_date","Already up to date"},
            {"up_to_date_msg","You are on the latest version ({0}). Nothing to update."},
            {"whats_new","What's new"},
            {"how","What happens now"},
            {"how_1","The new version is downloaded."},
            {"how_2","We check it arrived intact."},
            {"how_3","It installs - the app closes for a moment."},
            {"how_4","The app reopens, up to date and ready."},
            {"size","Download size:"},
            {"accept","I have read and accept the terms of use, privacy policy and accessibility statement"},
            {"doc_terms","Terms of use"},
            {"doc_privacy","Privacy policy"},
            {"doc_accessibility","Accessibility statement"},
            {"doc_loading","Loading the document..."},
            {"doc_error","The document could not be loaded. You can read it on the website."},
            {"got_it","Got it"},
            {"start","Start update"},
            {"later","Later"},
            {"close","Close"},
            {"minimize","Minimize"},
            {"retry","Try again"},
            {"close_app_now","Close the app & install"},
            {"start_app","Launch the app"},
            {"step_download","Download"},
            {"step_verify","Verify"},
            {"step_install","Install"},
            {"step_done","Done"},
            {"st_download","Downloading the new version..."},
            {"st_verify","Checking everything arrived intact..."},
            {"st_wait_exit","Waiting for the app to close..."},
            {"st_install","Installing the new version. This is the long part - please don't switch the machine off."},
            {"st_close_app","Close CalreLio to continue - the install is waiting for it."},
            {"st_check","Almost done..."},
            {"st_done","Ready."},
            {"st_slow","This is taking longer than usual. It is still running - please don't turn the computer off."},
            {"dont_close","You can leave this running. The app will open by itself when it's done."},
            {"cant_close","The installation is running and can't be stopped halfway. It's nearly done."},
            {"tip_label","Tip"},
            {"cancel","Cancel"},
            {"st_retry","The connection dropped. Trying again - attempt {0} of {1}..."},
            {"err_offline","There is no internet connection, or the server could not be found. Check your connection and try again."},
            {"err_connection","The connection to the server dropped. This usually means an unstable line - try again and the download will resume where it stopped."},
            {"err_timeout","The connection is too slow or has stalled. Try again, and if it keeps happening check your internet connection."},
            {"err_tls","The secure connection to the server was blocked. Usually antivirus or a corporate network filtering traffic, or a system clock that is wrong."},
            {"err_notfound","The update file was not found on the server. The version may have been withdrawn - try again later."},
            {"err_server","Our server is not responding right now. Try again in a few minutes."},
            {"err_http","The server returned an unexpected response. Try again later."},
            {"err_disk_full","There is not enough free disk space to download and install. Free some space and try again."},
            {"err_disk","The file could not be written to disk. Check permissions and free space."},
            {"err_cancelled","The update was cancelled."},
            {"err_still_running","The app is still open, and the installer cannot replace files that are in use. Close CalreLio completely and try again."},
            {"err_missing","The installer file disappeared before it could be run. Usually antivirus removing it - try again, and if it keeps happening install manually from the website."},
            {"err_corrupt","The file that arrived is not intact - something went wrong during the download. It has been deleted, so trying again starts a fresh download."},
            {"err_exec","Windows could not run the installer. Antivirus blocking it is the usual cause - try again, and if it keeps happening download the app from the website."},
            {"err_unknown","Something in the process failed. Your existing version is untouched."},
            {"err_check","We couldn't check for an update. Check your internet connection."},
            {"err_download","The download failed."},
            {"err_install","The install failed (code {0})."},
            {"err_install_1223","You dismissed the Windows permission prompt, so the install never ran."},
            {"err_version","Expected version {0}, but {1} is still running after the install."},
            {"manual_title","You can install it by hand - that always works"},
            {"manual_text","Open our site in any browser, download the new version and run it. The installer keeps your settings and data, and there is no need to remove the current version first."},
            {"manual_open","Open the website"},
            {"manual_copy","Copy address"},
            {"manual_copied","Address copied"},
            {"failed_hint","You can try again, or download the new version manually from the website. Your existing version keeps working as normal."},
            {"demo_band","Demo only - nothing is downloaded or installed"},
            {"demo_notes","• A rehearsal of the update wizard, so it can be seen without waiting for a new version to be published.\n• Every stage runs in its real order, but no file is downloaded and nothing is installed.\n• The app will not be closed or replaced."
            },
        });

        /// <summary>
        /// Tips for the Hebrew interface. In each inner array, element 0 is the headline and
        /// element 1 is the body. For does not return these arrays, so a caller picks TipsHe or
        /// TipsEn on its own. Where a body names a screen path, it uses ← between the steps,
        /// because Hebrew reads right to left. The English bodies use → for the same paths.
        /// </summary>
        public static readonly string[][] TipsHe = {
            new[] { "במסך החום תוכלו לגלות למה המחשב איטי", "מעבד שמתחמם מאט את עצמו כדי להגן על עצמו - וזה מרגיש בדיוק כמו מחשב איטי. מחשב ← חום מפריד בין חום מעומס לתקלת קירור אמיתית." },
            new[] { "אבק הוא הגורם מספר אחד להתחממות", "שכבת אבק על המאוורר מורידה את יעילות הקירור דרמטית. ניקוי פעם בשנה שווה יותר מכל תוכנת אופטימיזציה." },
            new[] { "רצוי לבדוק מה עולה בכל הפעלה של המחשב", "תוכנות רבות נרשמות לעלות יחד עם Windows בלי לשאול, וכל אחת מהן מאריכה את הזמן עד שהמחשב מוכן לעבודה. מחשב ← תוכנות ומערכת מציג את הרשימה, ואפשר לכבות שם כל מה שלא נחוץ - התוכנה נשארת מותקנת ותיפתח כשתבחרו לפתוח אותה." },
            new[] { "דיסק מלא הוא דיסק איטי", "כשנשאר פחות מ-10% מקום פנוי, Windows מתקשה לנהל קבצים זמניים. מחשב ← אחסון מראה מה תופס את המקום." },
            new[] { "עדכונים הם עניין של אבטחה, ולא רק תכונות", "רוב הפריצות למחשבים ביתיים מנצלות פרצות שכבר תוקנו. עדכון שלא הותקן הוא הדרך הקלה ביותר פנימה. יש לשמור על המערכת והתוכנות במחשב מעודכנים תמיד." },
            new[] { "כבל רשת מנצח Wi-Fi כמעט תמיד", "אם המחשב יושב ליד הנתב, כבל יחסוך קפיצות וניתוקים. מסך הרשת מראה את איכות החיבור בפועל." },
            new[] { "גיבוי הוא לא העתקה לאותו מחשב", "קובץ שיושב על אותו דיסק כמו המקור אינו גיבוי. דיסק חיצוני או ענן - משהו שנשאר שלם אם המחשב לא." },
            new[] { "הפעלה מחדש פותרת יותר ממה שנדמה", "זיכרון שלא שוחרר, תוכנה שנתקעה בזיכרון, קבצים נעולים ודרייברים תקועים משתחררים בהפעלה מחדש. פעם בשבוע זה מספיק." },
            new[] { "מסך לא מנקים בנוזל לניקוי חלונות", "אמוניה ואלכוהול פוגעים בציפוי האנטי-בוהק, והנזק בלתי הפיך. מטלית מיקרופייבר יבשה מספיקה; אם צריך יותר - מעט מים מותזים על המטלית, אף פעם לא על המסך." },
            new[] { "מסך של 144Hz לא בהכרח עובד ב-144Hz", "Windows נוטה להישאר על 60Hz גם כשהפאנל יודע לתת יותר, וההבדל מורגש בכל תזוזת עכבר. מסך התצוגה מראה את הקצב שרץ בפועל מול מה שהמסך תומך בו." },
            new[] { "כל רזולוציה שאינה המקורית מטשטשת טקסט", "לכל פאנל יש רזולוציה אחת שבה פיקסל בתמונה שווה פיקסל בזכוכית. כל אחרת נמתחת, והטקסט משלם על זה ראשון. מסך התצוגה מציין מהי המקורית." },
            new[] { "מחשב נייד על שמיכה מסוכן וחונק את עצמו", "רוב הניידים שואבים אוויר מהתחתית. משטח רך אוטם את הפתחים והמחשב מוריד ביצועים תוך דקות וגם מסוכן מאוד כי שמיכה שנצמדת למחשב חם עלולה להישרף. משטח קשיח פותר את זה." },
            new[] { "על מסך LCD לא לוחצים", "לחיצה על הפאנל יכולה להשאיר כתם קבוע. לכלוך שנדבק מנגבים בעדינות, לא מגרדים." },
            new[] { "מאוורר שהתחיל להשמיע רעש חדש מבקש תשומת לב", "חריקה או צפצוף הם לרוב מיסב שנשחק, וזו ההתראה שמגיעה לפני שהקירור באמת נכשל. מחשב ← חום מראה את קצב הסיבוב של כל מאוורר." },
            new[] { "SSD לא צריך איחוי קבצים", "איחוי נבנה לדיסקים מכניים עם ראש קורא שנע. ב-SSD אין חלקים נעים, אז הפעולה לא מזרזת דבר ורק מבזבזת מחזורי כתיבה. Windows מבחין בין השניים לבד." },
            new[] { "תמונה קבועה שנשארת שעות צורבת מסכי OLED", "שורת משימות או לוגו שלא זזים עלולים להיצרב בפאנל OLED. שומר מסך, או כיבוי מסך אוטומטי אחרי כמה דקות, מספיקים כדי למנוע את זה." },
            new[] { "לא צריך לדעת איפה לחפש - אפשר פשוט לכתוב בצ'אט", "העוזר בצ'אט עובד כמו טכנאי: מריץ בעצמו את הבדיקות והתיקונים של האפליקציה, קורא את התוצאות ושואל רק את מה שרק אתה יכול לדעת. מספיק לתאר במילים מה לא עובד." },
            new[] { "Ctrl+S מגיע לכל מקום באפליקציה", "החיפוש של האפליקציה נפתח מכל מסך ומוצא כל מסך, נושא וכלי. לא זוכר איפה משהו נמצא? מקלידים אותו שם. Ctrl+F מחפש בתוך המסך שפתוח." },
            new[] { "מועדפים נפתחים גם בלי לפתוח את האפליקציה", "כל מסך, נושא או פעולה אפשר לסמן כמועדף. הם מופיעים גם בלחיצה ימנית על סמל האפליקציה בשורת המשימות וליד השעון, וכך בדיקה נפתחת ישר משם." },
            new[] { "כשלא ברור מה הבעיה, מתחילים באיתור תקלות", "מחשב ← איתור תקלות מריץ בדיקה מקיפה אחת שמצליבה בין כל הנושאים, ומחזיר את הממצאים לפי חומרה - מהדחוף ועד מה שאפשר לדחות." },
            new[] { "תיקון עם AI: מתארים במילים, מקבלים תיקון", "במחשב ← תיקון עם AI כותבים מה לא עובד, האפליקציה סורקת את המחשב לפי התיאור ומציעה תיקונים מוכנים." },
            new[] { "\"מידע נוסף\" מסביר ממצא עד הסוף", "ליד ממצא שמצביע על בעיה יש כפתור שפותח את ההסבר המלא: מה זה אומר, מה תקין, מה לבדוק ולעשות לפי הסדר ומתי לפנות לטכנאי. משם אפשר להמשיך בצ'אט עם כל ההקשר." },
            new[] { "הפעמון מודיע רק כשיש סיבה", "האפליקציה בודקת ברקע חום, מקום בכוננים, בריאות כוננים, קריסות, הגנה ועדכונים. כל בדיקה אפשר לכבות בהגדרות ← התראות, והכיבוי עוצר את הבדיקה עצמה ולא רק מסתיר אותה." },
            new[] { "בודקים לפני טיפול ואחריו", "תוצאות של בדיקת עומס, זיכרון ומעבד נשמרות לבד עם התאריך. כדאי להריץ אותן לפני ניקוי, שדרוג או תיקון, ושוב אחרי - ולהשוות את אותו מחשב לעצמו." },
            new[] { "הרשאות מנהל מראות יותר", "חלק מהבדיקות רואות יותר כשהאפליקציה רצה כמנהל. בדיקה שנחסמה אומרת תמיד \"לא נבדק\" ולא \"תקין\", ובמקומות כאלה מופיע כפתור שמבקש את ההרשאה." },
            new[] { "מחשב חדש? כל התוכנות בסבב אחד", "במחשב ← התקנת תוכנות בוחרים תוכנות לפי נושאים ומאשרים פעם אחת. כל תוכנה מורדת מהאתר הרשמי של היצרן, נבדקת ומותקנת בשקט." },
            new[] { "חבילת תמיכה לטכנאי בלחיצה אחת", "במסך דוחות, הכפתור \"הכן חבילת תמיכה\" אורז את הדוחות והיומנים לקובץ ZIP אחד לשליחה - בלי מפתח ה-AI ובלי השיחות." },
            new[] { "לפני פגישת וידאו - בדיקה אחת", "מסך מוכנות לשיחה בודק מצלמה, מיקרופון, רמקולים, רשת ועומס, כדי לגלות תקלה לפני שהצד השני שומע אותה." },
            new[] { "הסימן ? מסביר כל מסך", "כמעט בכל מסך יש כפתור עזרה שמסביר מה מוצג, מה המספרים אומרים ומה לעשות עם ממצא. המדריך המלא לאפליקציה נמצא במדריכים ← איך להשתמש באפליקציה." },
        };

        /// <summary>
        /// Parallel to TipsHe: index i holds the same tip in English, and both arrays have the same
        /// length and order, so an index chosen for one language is valid in the other. When
        /// editing, change both arrays together. An index that exists only in the longer array
        /// would throw IndexOutOfRangeException in the shorter one.
        /// </summary>
        public static readonly string[][] TipsEn = {
            new[] { "The Heat screen can tell you why the computer is slow", "A hot processor lowers its own speed to protect itself - which feels exactly like a slow computer. Computer → Heat separates load-related heat from a real cooling fault." },
            new[] { "Dust is the number one cause of overheating", "A layer of dust on a fan cuts cooling efficiency dramatically. Cleaning it once a year is worth more than any optimisation tool." },
            new[] { "It is worth checking what starts up with the computer", "Plenty of programs sign themselves up to load with Windows without asking, and each one adds to the wait before the machine is ready. Computer → Programs & System lists them, and switching one off there leaves it installed - it opens when you choose to open it." },
            new[] { "A full disk is a slow disk", "Below about 10% free space, Windows struggles to manage temporary files. Computer → Storage shows what is taking the room." },
            new[] { "Updates are about security, not just features", "Most break-ins to home machines exploit holes that were already fixed. An update you skipped is the easiest way in - keep Windows and the programs on it current." },
            new[] { "A network cable beats Wi-Fi almost every time", "If the machine sits near the router, a cable removes stutters and dropouts. The Network screen shows your real connection quality." },
            new[] { "A backup is not a copy on the same machine", "A file on the same disk as the original is not a backup. An external drive or the cloud - something that survives if the computer does not." },
            new[] { "Restarting fixes more than you would think", "Leaked memory, a program wedged in it, locked files and stuck drivers all clear on a restart. Once a week is enough." },
            new[] { "Never clean a screen with window cleaner", "Ammonia and alcohol attack the anti-glare coating, and that damage does not come back. A dry microfibre cloth is usually enough; if it needs more, a little water on the cloth and never on the screen." },
            new[] { "A 144Hz monitor does not necessarily run at 144Hz", "Windows tends to stay at 60Hz even when the panel can do more, and the difference shows in every mouse movement. The Display screen shows the rate actually running against what the monitor supports." },
            new[] { "Anything but the native resolution blurs text", "Every panel has one resolution where a pixel in the image is a pixel on the glass. Every other one is stretched, and text pays for it first. The Display screen names the native one." },
            new[] { "A laptop on a blanket is a fire risk, not only a slow one", "Most laptops draw air in through the bottom. A soft surface seals the vents, the machine throttles within minutes - and bedding against a hot laptop can catch fire. A hard surface solves both." },
            new[] { "Never press on an LCD panel", "Pressing the panel can leave a permanent mark. Dirt that has stuck gets wiped gently, never scraped." },
            new[] { "A fan with a new noise wants attention", "Grinding or whining is usually a worn bearing, and that is the warning that arrives before the cooling actually fails. Computer → Heat shows the speed of every fan." },
            new[] { "An SSD does not need defragmenting", "Defragmenting was built for mechanical disks with a moving head. An SSD has no moving parts, so it speeds up nothing and spends write cycles for it. Windows tells the two apart on its own." },
            new[] { "A still image left for hours burns OLED screens", "A taskbar or a logo that never moves can etch itself into an OLED panel. A screensaver, or the screen switching off after a few minutes, is enough to prevent it." },
            new[] { "No need to know where to look - just write in the chat", "The chat assistant works like a technician: it runs the app's own checks and repairs itself, reads the results, and asks only what only you can know. Describing what is wrong is enough." },
            new[] { "Ctrl+S reaches anything in the app", "The app search opens from any screen and finds every screen, subject and tool. Cannot remember where something is? Type it there. Ctrl+F searches inside the screen in front." },
            new[] { "Favourites open without opening the app", "Any screen, subject or action can be made a favourite. They also appear when you right-click the app's icon on the taskbar and by the clock, so a check opens straight from there." },
            new[] { "When the problem is unclear, start with Fault finding", "Computer → Fault finding runs one thorough examination that cross-checks every subject and returns the findings by severity - from the urgent to what can wait." },
            new[] { "Repair with AI: describe it, get a fix", "In Computer → Repair with AI you write what is not working; the app scans the machine for that description and offers ready-made repairs." },
            new[] { "\"More information\" explains a finding in full", "Next to a finding that points to a problem there is a button with the whole story: what it means, what is normal, what to check and do in order, and when to call a technician. From there the chat can carry on with all of it." },
            new[] { "The bell speaks only when there is a reason", "The app watches heat, drive space, drive health, crashes, protection and updates in the background. Each check can be switched off in Settings → Alerts, which stops the check rather than only hiding it." },
            new[] { "Check before a repair, and after it", "Stress, memory and processor results file themselves with their date. Run them before a clean-up, an upgrade or a repair and again afterwards, and compare the machine with itself." },
            new[] { "Administrator rights show more", "Some checks see more when the app runs as administrator. A check that was refused always says \"not checked\", never \"clean\", and a button for the rights appears where it matters." },
            new[] { "A new computer? Every program in one round", "In Computer → Install programs you pick programs by subject and approve once. Each one is downloaded from its publisher's official site, verified and installed quietly." },
            new[] { "A support bundle for a technician in one press", "On the Reports screen, \"Prepare a support bundle\" packs the reports and logs into one ZIP to send - without the AI key and without the chats." },
            new[] { "Before a video meeting - one check", "The Meeting check screen tests the camera, microphone, speakers, network and load, so a fault is found before the other side hears it." },
            new[] { "The ? explains every screen", "Almost every screen has a help button explaining what is shown, what the numbers mean and what to do with a finding. The full guide to the app is in Guides → How to use the app." },
        };
    }
}
