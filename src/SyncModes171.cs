/*
 * Indonesian labels for a pair's kind (SyncPair171.Mode) in the folder list of the Preferences
 * dialog.
 */
public static class SyncModes171 {
    public static string Name(string mode) {
        switch (mode) {
            case "streaming": return "Streaming";
            case "mirror": return "Cerminan";
            case "computer": return "Backup laptop";
            default: return "Sinkron dua arah";
        }
    }
}
