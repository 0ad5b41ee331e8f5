// TEMPORARY placeholders (files helper replaces and deletes this file)
public class TextDocument79{} public class TextEditState79{}
