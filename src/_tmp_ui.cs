// TEMPORARY placeholders (ui helper replaces and deletes this file)
public class Mark152:System.Windows.Forms.Control{} public class DesignButton83:System.Windows.Forms.Button{} public class ProgressBar151:System.Windows.Forms.Control{}
