/*
 * Carries one file entry for browsing and file operations; length is a non-nullable long, and
 * binarydata holds an entire upload in memory as one byte array.
 */
using System;

namespace SBPBatchSettingData.ViewModel
{
    /// <summary>
    /// 檔案：filefullname 為含路徑之檔名；更名、複製之目的為 new_filefullname；上傳內容為 binarydata
    /// </summary>
    public class file_browserViewModel
    {
        public string filepath { get; set; }
        public string filename { get; set; }
        public string filefullname { get; set; }
        public string new_filefullname { get; set; }
        public long length { get; set; }
        public DateTime? last_write_time { get; set; }
        public byte[] binarydata { get; set; }
    }
}
