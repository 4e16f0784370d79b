/*
 * One SQL text of a program, labelled by program_func_desc, with creator and creation time.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 程式之 SQL 敘述
    /// </summary>
    public class program_sqlViewModel
    {
        public string program_no { get; set; }
        public string program_func_desc { get; set; }
        public string sql_statement { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
