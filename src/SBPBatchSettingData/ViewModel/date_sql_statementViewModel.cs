/*
 * Carries SQL text tied to one table execution number, exec_table_seq, with the creator and an
 * optional creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 日期迴圈之日期 SQL
    /// </summary>
    public class date_sql_statementViewModel
    {
        public long exec_table_seq { get; set; }
        public string sql_statement { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
