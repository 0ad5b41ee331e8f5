/*
 * Superseded copies from Galrilor171.StartupAndExplorer.cs, kept unchanged and left out of the build (GalriLor.csproj);
 * the README lists each with its built twin.
 */
// OpenExplorer82: superseded; the build uses Galrilor171.PhotoEditorAndExplorer.cs OpenExplorer82.
    /// <summary>
    /// Reuses an existing connection and only attaches the drive when no path is set; otherwise
    /// builds a new catalog.
    /// </summary>
    async Task OpenExplorer82() {
        await Session();
        if (explorer82 != null) {
            if (string.IsNullOrEmpty(drivePath84)) AttachDrive84();
            RefreshExplorerWindows82();
            return;
        }
        await PrepareExplorerCatalog82();
    }
