/*
 * Holds the SMTP sender settings, bound from configuration and stored as owned columns inside each
 * email queue row.
 */
using Microsoft.EntityFrameworkCore;

namespace Talrenia.EmailNote.Models;

[Owned]
public class EmailConfiguration
{
    public string EmailAddress { get; set; } = "";
    public string? DisplayName { get; set; }
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; }
}
