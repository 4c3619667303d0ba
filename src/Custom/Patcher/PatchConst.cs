namespace Custom.Patcher {
    /// <summary>
    /// Diversos constantes para información de <c>Patcher</c>
    /// </summary>
    public class PatchConst {
        /// <summary>
        /// Nombre del archivo que guarda la versíon del lanzador o aplicación dada desde la actualización obtenida desde
        /// el RemoteServer.
        /// </summary>
        public const string fileVersionName = "VersionInfo.json";
        /// <summary>
        /// Nombre del archivo de información para validar archivos en el filesystem.
        /// </summary>
        public const string filePatchInfoName = "PatchInfo.json";
        /// <summary>
        /// Nombre del archivo de proyectos que contiene y valida todos los archivos que estan siendo activos o en
        /// desarrollo. Actualiza los archivos tal y como estan en el filesystem solo si los hash no son iguales.
        /// </summary>
        public const string filePatchProjectName = "PatchProject.json";

        /// <summary>
        /// Extensión para archivos comprimidos.
        /// </summary>
        public const string compressedFileExtension = ".gzion";
        /// <summary>
        /// Extensión para archivos de diferencias.
        /// </summary>
        public const string diffFileExtension = ".ocdion";


        /// <summary>
        /// Path de actualización de aplicaciones desde el lanzador.
        /// </summary>
        public const string versionDiffFolderName = "VDiff";

        /// <summary>
        /// Regex de los caracteres permitidos para la versión de la aplicación o lanzador.
        /// </summary>
        public const string allowedVersionChars = "[^a-z0-9\\.\\$]";

        // Unity use forward slash in all platforms.
        // URLs are all forward slash. Prefixing using back slash causes platform conflicts. and http request errors.
        public const char convertPathIn = '\\'; // path windows inconsistence.
        public const char convertPathOut = '/';
    }
}
