using PSTReader.WPF.Controls;

namespace PSTReader {
    /// <summary>
    /// A history entry for a recently opened file.
    /// </summary>
    public class FileRecord : IHistory {
        public string DisplayName { get; set; }             // Display name
        public string FileName { get; set; }                // File name
        public uint Hash { get; set; }                      // File ID
        public bool IsOpened { get; set; }                  // Is the file open
        public object Tag { get; set; }                     // Personal object
        public System.DateTime LastUpdate { get; set; }     // Last update time

        /// <summary>
        /// New records count as just touched and not open.
        /// </summary>
        public FileRecord() {
            LastUpdate = System.DateTime.Now;
            IsOpened = false;
        }
    }
}
