namespace Custom.Patcher {
    public class PatchFileInfo {
        /// <summary>
        /// La carga, descompresion y copiado de los archivos se realiza con el campo <c>true</c> de lo contrario se
        /// descargará el archivos en uso
        /// </summary>
        public bool updateFileOnly;
        public string filePath;
        public string fileHash;
        /// <summary>
        /// Summed into FilesTotalByteCount as bytes.
        /// </summary>
        public long fileSize;
        public long fileSizeComp;
        public long fileSizeCompDiff;
    }
}
