// TEMPORARY placeholders (account helper replaces and deletes this file)
public class QuotaSnapshot88{} public class QuotaCache88{}
