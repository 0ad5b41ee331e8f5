/*
 * Desktop settings, plus two pure rules deciding when to show the quota and attention notices.
 */
using System;
using System.Globalization;

/// <summary>Optional desktop behavior.</summary>
public sealed class DesktopSettings157
{
    public string Schema = "galrilor-desktop157";
    public bool Notifications = true;
    public bool StartWithWindows;
    public string QuotaWarnedUtc = "";
    public string PendingMode162 = "";
}

/// <summary>Quota notice at 90% at most once a day; attention notice only when the count rises.</summary>
public static class Notice157
{
    public static bool QuotaDue(long used, long total, string lastIso, DateTime nowUtc)
    {
        // Integer form of used/total >= 90%: 900 of 1000 gives 9000 >= 9000, so the notice is due.
        if (total <= 0 || used < 0 || used * 10 < total * 9) return false;
        DateTime last;
        // An empty or unparsable last time counts as due.
        if (!string.IsNullOrEmpty(lastIso)
            && DateTime.TryParse(lastIso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out last)
            && (nowUtc - last).TotalHours < 24) return false;
        return true;
    }
    /// <summary>
    /// 2 to 3 is true; 3 to 2 and 0 to 0 are false.
    /// </summary>
    public static bool AttentionRose(int before, int now) { return now > 0 && now > before; }
}
