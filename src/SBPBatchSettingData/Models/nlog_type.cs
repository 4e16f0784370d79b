/*
 * Log severity levels declared from Debug (0) to Fatal (4), least to most severe.
 */
namespace SBPBatchSettingData.Models
{
    public enum nlog_type
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
