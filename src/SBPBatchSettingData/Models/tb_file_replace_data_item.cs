/*
 * Lists search-and-replace pairs applied to a file step's data.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SBPBatchSettingData.Models
{
    /// <summary>
    /// 檔案資料取代項目
    /// </summary>
    public class tb_file_replace_data_item
    {
        /// <summary>
        /// Key (exec_file_seq, search_data): each search value has exactly one replacement per
        /// step; a second row with the same search value conflicts.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public long exec_file_seq { get; set; }
        [Key]
        [Column(Order = 1)]
        public string search_data { get; set; }
        public string replace_data { get; set; }
        public string creator { get; set; }
        public DateTime? create_time { get; set; }
    }
}
