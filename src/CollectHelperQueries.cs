namespace elkcollect.Service
{
    public static class CollectHelperQueries
    {
        // One JSON object per table that PostgreSQL's statistics show as vacuumed, by hand or by
        // autovacuum, with the last vacuum time as plain text.
        public const string db_maintenance_status_kibana = @"SELECT json_build_object('timestamp', to_char(GREATEST(last_vacuum, last_autovacuum), 'YYYY-MM-DD HH24:MI:SS.US'), 'table_name', schemaname || '.' || relname)
FROM pg_stat_user_tables
WHERE COALESCE(last_vacuum, last_autovacuum) IS NOT NULL";
    }
}
