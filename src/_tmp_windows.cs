// TEMPORARY placeholders (windows helper replaces and deletes this file)
public interface IVolume88{} public interface IDriveHost84{} public class ExplorerEntry82{} public interface IPlaceholders160{}
