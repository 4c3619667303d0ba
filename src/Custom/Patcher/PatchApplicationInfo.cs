using System.Collections.Generic;
using System;
using UnityEngine;

namespace Custom.Patcher {
    /// <summary>
    /// Contiene información del lanzador o aplicación, para descargar con <c>Patcher</c>, usualmente es válido cuando el
    /// archivo de configuración es descargado desde el <c>RemoteServer</c>.
    /// </summary>
    public class PatchApplicationInfo {
        /// <summary>
        /// Número de versión dada en formato string. (Categoria.Sección.Ejecución).
        /// </summary>
        public string versionNumber;
        /// <summary>
        /// Descarga solo los archivos mas recientes, de existir algún archivo no es eliminado, incluso dentro de
        /// carpetas que no se espesifiquen en <c>includeFilesOrFolder</c>
        /// </summary>
        public bool updateFilesOnly;
        /// <summary>
        /// Nombre de la carpeta raiz, independiente principal de la aplicación. Cuando el patcher se ejecute, este
        /// valor es remplazado por la ruta absoluta del directorio que contenga el archivo de información. Esta carpeta
        /// es usada como raiz para las carpetas o archivos que usen el campo <c>IncludeFilesOrFolder</c>
        /// </summary>
        public string rootFolderName = String.Empty;
        /// <summary>
        /// Nombre de la carpeta  que contine la aplicación principal o aplicación del lanzador difencial. Solo muestra
        /// un mensaje en consola de Unity. Esta estructura es <c>_Project/Binaries/StreamingAssets/ApplicationFolder</c>
        /// </summary>
        public string applicationFolderName = String.Empty;
        /// <summary>
        /// Nombre de la carpeta que se usara para rutas de archivos de la aplicación del lanzador.
        /// </summary>
        public string dataFolderNameLauncher = String.Empty;
        /// <summary>
        /// Nombre del ejecutable que se usara para rutas de la aplicación del lanzador. Sin extensión del filesystem.
        /// </summary>
        public string executableNameLauncher = String.Empty;
        /// <summary>
        /// Nombre de la carpeta que se usara para rutas del archivos de la aplicacion principal. Solo se usan comos
        /// string en rutas de configuración de la aplicación.
        /// </summary>
        public string dataFolderNameApplication = String.Empty;
        /// <summary>
        /// Nombre del ejecutable que se usara para rutas de la aplicación principal. Sin extensión en el filesystem.
        /// </summary>
        public string executableNameApplication = String.Empty;
        /// <summary>
        /// Paths of files or folders under rootFolderName to download or delete; null and empty
        /// both count as none.
        /// </summary>
        public List<string> includeFilesOrFolder;
        public List<string> removeFilesOrFolder;

        public PatchFileInfo selfPatchCleanerInfo;
        public PatchFileInfo[] patchFilesInfo;

        // Cache
        private Dictionary<string, PatchFileInfo> mc_dictionaryFileInfo;

        /// <summary>
        /// Obtiene la cantidad de archivos que contiene la estructura
        /// </summary>
        public int FileCount {
            get {
                return patchFilesInfo == null ? 0 : patchFilesInfo.Length;
            }
        }

        /// <summary>
        /// Obtiene la suma del total de tamaño en bytes de los archivos que contiene la estructura.
        /// </summary>
        public long FilesTotalByteCount {
            get {
                return getFilesTotalByteCount ();
            }
        }

        /// <summary>
        /// Se esta trabajando un Launcher, esto indica que los valores path devueltos son locales, pero pueden ser
        /// convertido en absolutos automaticamente.
        /// </summary>
        public bool isLauncher = true;

        /// <summary>
        /// Obtiene el valor si hay o no carpetas o archivos a incluir/descargar.
        /// </summary>
        public bool HasIncludeFilesOrFolders {
            get {
                return (includeFilesOrFolder != null && includeFilesOrFolder.Count > 0);
            }
        }

        /// <summary>
        /// Obtiene el valor si hay o no carpetas o archivos a ser eliminados del filesystem.
        /// </summary>
        public bool HasRemoveFilesOrFolder {
            get {
                return (removeFilesOrFolder != null && removeFilesOrFolder.Count > 0);
            }
        }

        /// <summary>
        /// Valida que la estructura tenga archivos y todos los nombres de carpetas y ejecutables.
        /// </summary>
        /// <returns><c>true</c>, if validate was completed, <c>false</c> otherwise.</returns>
        public bool Validate () {
            // A structure with no files always fails, even if every name is set.
            bool failed = false;
            int length = this.FileCount;
            if (length > 0) {
                for (int i = 0; i < length; i++) {
                    var patchFileInfo = patchFilesInfo [i];
                    if (patchFileInfo == null) {
                        failed = true;
                        break;
                    }
                }

                if (
                    string.IsNullOrEmpty (rootFolderName) ||
                    string.IsNullOrEmpty (applicationFolderName) ||
                    string.IsNullOrEmpty (dataFolderNameLauncher) ||
                    string.IsNullOrEmpty (executableNameLauncher) ||
                    string.IsNullOrEmpty (dataFolderNameApplication) ||
                    string.IsNullOrEmpty (executableNameApplication)
                ) {
                    failed = true;
                }
            }
            else { failed = true; }
            return !failed;
        }

        /// <summary>
        /// convierte el campo <c>fileSize</c> a bytes y los suma.
        /// </summary>
        /// <returns>The files total byte count.</returns>
        private long getFilesTotalByteCount () {
            int length = this.FileCount;
            if (length == 0) {
                return 0;
            }

            long size = 0;
            for (int i = 0; i < length; i++) {
                // Throws on a null entry; callers should Validate first.
                size += patchFilesInfo [i].fileSize;
            }

            return size;
        }

        /// <summary>
        /// Busca informacion en un archivo si es que existe
        /// </summary>
        /// <returns><c>true</c>, if patch file info was tryed, <c>false</c> otherwise.</returns>
        /// <param name="fileName">File name.</param>
        /// <param name="patchFileInfo">Patch file info.</param>
        public bool TryGetPatchFileInfo (string fileName, out PatchFileInfo patchFileInfo) {
            if (patchFilesInfo != null) {
                for (int i = 0; i < patchFilesInfo.Length; i++) {
                    PatchFileInfo tmp = patchFilesInfo [i];
                    // Suffix match, so a short name can match another file whose path ends the
                    // same; the first in array order wins.
                    if (tmp.filePath != null && tmp.filePath.Length > 0 && tmp.filePath.EndsWith (fileName)) {
                        patchFileInfo = tmp;
                        return true;
                    }
                }
            }

            patchFileInfo = null;
            return false;
        }

        /// <summary>
        /// Convierte a un diccionario filePath como llave
        /// </summary>
        /// <returns>The information dictionary.</returns>
        public Dictionary<string, PatchFileInfo> FileInfoDictionary () {
            // Built once and cached; later changes to patchFilesInfo do not appear, and duplicate
            // or null file paths make Add throw.
            if (mc_dictionaryFileInfo == null) {
                mc_dictionaryFileInfo = new Dictionary<string, PatchFileInfo> ();

                if (patchFilesInfo != null) {
                    for (int i = 0; i < patchFilesInfo.Length; i++) {
                        mc_dictionaryFileInfo.Add (patchFilesInfo [i].filePath, patchFilesInfo [i]);
                    }
                }
            }

            return mc_dictionaryFileInfo;
        }

        /// <summary>
        /// Abre un archivo de información de actualización específico para Patcher
        /// </summary>
        /// <returns><c>true</c> Contiene <c>patchApplicationInfo</c> información del lanzador o aplicación.
        /// <c>false</c> en caso de error o contenido desconocido.</returns>
        /// <param name="filePath">Ruta del archivo. (tener en cuenta los niveles del lanzador o aplicación)</param>
        /// <param name="patchApplicationInfo">Resultado de información del lanzador o aplicación.</param>
        /// <param name="logOnOpened">logea al abrir</param>
        public static bool TryOpen (string filePath, out PatchApplicationInfo patchApplicationInfo, bool logOnOpened = false) {
            try {
                if (System.IO.File.Exists (filePath)) {
                    // A file that parses but fails Validate is treated like a missing one: out
                    // value null, return false.
                    patchApplicationInfo = JsonHelper.ReadFromJsonFile (filePath, false, typeof (PatchApplicationInfo)) as PatchApplicationInfo;
                    if (patchApplicationInfo != null && patchApplicationInfo.Validate ()) {
                        if (logOnOpened) {
                            Debug.Log (ResourceStrings.LookupString (-768009613) + filePath);
                        }
                        return true;
                    }
                    else {
                        patchApplicationInfo = null;
                        Debug.Log (ResourceStrings.LookupString (-768009580) + filePath);
                    }
                }
                else {
                    Debug.Log (ResourceStrings.LookupString (-768009516) + filePath);
                }
            }

            catch (System.Exception ex) {
                Debug.LogException (ex);
            }

            patchApplicationInfo = null;
            return false;
        }
    }
}
