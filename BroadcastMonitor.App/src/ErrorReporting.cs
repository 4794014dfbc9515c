namespace ErrorReporting;

/// <summary>The licensed user's name and e-mail, offered as the contact on a bug report.</summary>
public sealed record ReportContact(string Name, string Email);

/// <summary>
/// One captured crash, kept locally until the user reviews, keeps or deletes it. Only strings and
/// values, so two reads of the same file compare equal.
/// </summary>
public sealed record CrashReport(string Id, DateTimeOffset CapturedAt, string AppVersion, string Summary, string Details);
