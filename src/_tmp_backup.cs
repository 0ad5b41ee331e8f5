// TEMPORARY placeholders (backup helper replaces and deletes this file)
public interface IBackupTask92{} public interface IBackgroundTask95{} public class PhotoSettings182{}
