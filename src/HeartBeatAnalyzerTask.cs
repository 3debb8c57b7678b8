/*
 * Builds per-day heartbeat coverage tables from session metadata and heartbeat sample counters,
 * using SQLite statements run through a DBQueryEngine against a heartbeat database with the IDC
 * database attached. Execute sorts sessions into valid and invalid by their open and close
 * timestamps and derives the overall analysis window from them. It then splits that window at
 * local midnights into spans measured in seconds. Finally it counts distinct heartbeat sample
 * times per day for task and service inputs, converts them to seconds at five per sample, and
 * hands each result table to GenerateATLOutput under its own file prefix. The SQL steps must run
 * in the order written, because each one reads tables or views built by the steps before it.
 */
using AnalyzerTask;
using Intel.SUR.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;


namespace HeartBeatAnalyzer
{
    /// <summary>
    /// Analyzer task whose work is all done in Execute; it declares no instance fields, so nothing
    /// carries over between calls besides the constants.
    /// </summary>
    public class HeartBeatAnalyzerTask : AnalyzerTaskBase
    {
        /// <summary>
        /// Task identifier handed to the base constructor.
        /// </summary>
        public const string ID = "HeartBeatAnalyzerTask";
        /// <summary>
        /// File prefix passed to GenerateATLOutput with the task-heartbeat results.
        /// </summary>
        public const string HEARTBEAT_TASK_FILEPREFIX = "V8HEART_BEAT_TASK";
        /// <summary>
        /// File prefix passed to GenerateATLOutput with the service-heartbeat results.
        /// </summary>
        public const string HEARTBEAT_SERVICE_FILEPREFIX = "V8HEART_BEAT_SERVICE";

        /// <summary>
        /// Forwards the fixed ID, the caller's dependency list and the optional parameter string to
        /// the base class.
        /// </summary>
        public HeartBeatAnalyzerTask(List<string> dependencies, string paramString = null)
            : base(ID, dependencies, paramString)
        {
        }


        /// <summary>
        /// The Main task body.
        /// 1.Read the session data from the IDC database and generate the heart beat ATL outputs
        /// </summary>
        /// <param name="options"></param>
        public override void Execute(AnalyzerTaskExecutionOptions options)
        {
            // Declared before the try so that the finally block can reach it.
            DBQueryEngine dbEng = null;
            try
            {
                dbEng = new DBQueryEngine();

                // The heartbeat database sits in the collector data folder, and the unqualified
                // CREATE statements below put every table and the view into it.
                string atl_dbPath = Path.Combine(options.CollectorDataLocation, "heartbeat.atldb");
                dbEng.InitDBConnection(atl_dbPath, options.Logger);

                // Attaching makes the IDC tables readable from within the heartbeat database. The
                // meta-data queries also name IDC_DATABASE.db_meta_data directly. The file name is
                // spliced in inside single quotes, so each quote in the path is doubled.
                string attachIdcDBCmd = "ATTACH '" + options.IdcDatabaseFilename.Replace("'", "''") + "' AS IDC_DATABASE";
                dbEng.RunQuery(attachIdcDBCmd);

                string indices = null;
                dbEng.GetV8RowHeader(options.SystemGuid, out indices);

                #region Query to Filter only Valid Session Times

                /*
                * Query to filter out valid session times of duration > 180 seconds and where open the close 
                * timestamps are not null.
                */

                string create_valid_session_ids = "create table valid_session_ids (session_id int,open_time_utc datetime,close_time_utc datetime," +
                                                    "open_time_local datetime,close_time_local datetime,interval_sec int)";

                // Subquery a counts, per session, the rows for the four timestamp keys that have
                // non-null values. Subquery b pivots those keys into columns with max(case ...)
                // and parses each value through datetime(). A session is kept only when it has
                // exactly four such rows and a UTC span over 180 seconds, so a duplicated key row
                // makes the count five and drops it. Example: open 10:00:00 and close 10:05:00
                // give 300 and are kept; a close of 10:02:00 gives 120 and is not. db_meta_data is
                // unqualified, so SQLite looks in the main database before attached ones.
                string insert_into_valid_session_ids = "insert into valid_session_ids select b.session_id,b.open_time_utc,b.close_time_utc,b.open_time_local,b.close_time_local,\n" +
                                                            "                     strftime('%s',close_time_utc) - strftime( '%s', open_time_utc ) as interval_sec from \n" +
                                                            "\t\t\t\t\t (select session_id,count(*) as numrows from db_meta_data where key in ('OPEN_TIME_UTC', 'CLOSE_TIME_UTC', 'OPEN_TIME_LOCAL', 'CLOSE_TIME_LOCAL') \n" +
                                                            "\t\t\t\t\t\tand value is not NULL group by session_id) a \n" +
                                                            "                     inner join \n" +
                                                            "\t\t\t\t\t (select session_id,max(case when key = 'OPEN_TIME_UTC' then datetime(value) end ) as open_time_utc,\n" +
                                                            "                     max(case when key = 'CLOSE_TIME_UTC' then datetime(value) end ) as close_time_utc,\n" +
                                                            "                     max(case when key = 'OPEN_TIME_LOCAL' then datetime(value) end ) as open_time_local,\n" +
                                                            "                     max(case when key = 'CLOSE_TIME_LOCAL' then datetime(value) end ) as close_time_local \n" +
                                                            "\t\t\t\t\t from db_meta_data\n" +
                                                            "\t\t\t\t\t where key in ('OPEN_TIME_UTC', 'CLOSE_TIME_UTC', 'OPEN_TIME_LOCAL', 'CLOSE_TIME_LOCAL') \n" +
                                                            "\t\t\t\t\t and value is not NULL group by session_id) b \n" +
                                                            "                     on a.session_id = b.session_id \n" +
                                                            "\t\t\t\t\t where numrows = 4 \n" +
                                                            "\t\t\t\t\t and \n" +
                                                            "\t\t\t\t\t\tstrftime( '%s', close_time_utc ) - strftime( '%s', open_time_utc ) > 180";

                // SQLite rejects CREATE TABLE for a name that already exists, so this and the
                // later create steps expect a heartbeat database that does not yet hold these
                // tables.
                dbEng.RunQuery(create_valid_session_ids);
                dbEng.RunQuery(insert_into_valid_session_ids);

                string create_tmp_all_session_ids =
                                                    @"create table tmp_all_session_ids
                                                        (
                                                        	session_id int,
                                                        	open_time_utc datetime,
                                                        	close_time_utc datetime,
                                                        	open_time_local datetime,
                                                        	close_time_local datetime
                                                        )";

                // Pivots all sessions with no filter on missing or bad values, and keeps each
                // value as stored instead of passing it through datetime(). max(case ...) picks
                // the single value per key, and a missing key leaves NULL.
                string insert_into_tmp_all_session_ids =
                                                    @"insert into tmp_all_session_ids
                                                        select 
                                                        	session_id,
                                                        	max(case	
                                                        		when key = 'OPEN_TIME_UTC' then (value)
                                                        	end ) as open_time_utc,
                                                        	max(case 
                                                        		when key = 'CLOSE_TIME_UTC' then (value)
                                                        	end ) as close_time_utc,
                                                        	max(case
                                                        		when key = 'OPEN_TIME_LOCAL' then (value)
                                                        	end ) as open_time_local,
                                                        	max(case
                                                        		when key = 'CLOSE_TIME_LOCAL' then (value)
                                                        	end ) as close_time_local
                                                        from 
                                                        	db_meta_data
                                                        group by
                                                        	session_id";

                // Unlike valid_session_ids, this table keeps sessions with missing or short
                // timestamps, so the analysis window covers all stored open and close values.
                dbEng.RunQuery(create_tmp_all_session_ids);
                dbEng.RunQuery(insert_into_tmp_all_session_ids);

                // The window runs from the earliest UTC open to the latest UTC close across
                // tmp_all_session_ids, comparing the stored text, with NULLs ignored by min and
                // max. The view joins back to take the local open time of the session holding that
                // earliest open and the local close time of the session holding that latest close.
                // If several sessions share an extreme value, limit 1 keeps one row. If nothing
                // matches, the view is empty, and the later steps that read it produce no rows.
                string create_analysis_interval =
                                                    @"create view analysis_interval
                                                    as
                                                    select distinct 
                                                    	datetime(a.interval_start_utc) as interval_start_utc,
                                                    	datetime(a.interval_end_utc) as interval_end_utc,
                                                    	datetime(b.open_time_local) as interval_start_local,
                                                    	datetime(c.close_time_local) as interval_end_local
                                                    from
                                                    (
                                                    	select
                                                    		min( open_time_utc ) as interval_start_utc,
                                                    		max( close_time_utc ) as interval_end_utc
                                                    	from	
                                                    		tmp_all_session_ids 
                                                    ) a
                                                    inner join	
                                                    	tmp_all_session_ids b
                                                    on
                                                    	a.interval_start_utc = b.open_time_utc
                                                    inner join	
                                                    	tmp_all_session_ids c
                                                    on
                                                    	a.interval_end_utc = c.close_time_utc
                                                    limit 1";

                // A view is re-evaluated on each read, so it reflects whatever tmp_all_session_ids
                // holds at that moment.
                dbEng.RunQuery(create_analysis_interval);

                /*
                 * Query to filter out invalid session times of duration <  180 seconds and where open the close 
                 * timestamps are null.
                 */
                string create_invalid_session_ids =
                                                    @"create table invalid_session_ids
                                                        (
                                                        	analysis_open_time_utc datetime,
                                                        	analysis_close_time_utc	datetime,
                                                        	session_id int,
                                                        	open_time_utc datetime,
                                                        	close_time_utc datetime,
                                                        	open_time_local datetime,
                                                        	close_time_local datetime,
                                                        	interval_sec int,
                                                        	reason text
                                                        )";

                // Takes each session in the attached IDC metadata that is missing from
                // valid_session_ids and records why. The reason looks only at the UTC span: NULL
                // means a missing UTC stamp, negative means close before open, and under 180
                // seconds means too short. A span of exactly 180, or a session dropped only for a
                // missing or duplicated local stamp, matches no case, so its reason is NULL. The
                // cross-joined aggregate always yields one row, so invalid rows remain even with
                // no valid sessions, carrying NULL analysis times.
                string insert_into_invalid_session_ids =
                    @"insert into invalid_session_ids
                                                    SELECT
                                                	a.analysis_open_time_utc,
                                                	a.analysis_close_time_utc,
                                                	session_id,
                                                	open_time_utc,
                                                	close_time_utc,
                                                	open_time_local,
                                                	close_time_local,
                                                	interval_sec,
                                                	case
                                                		when interval_sec is null then 'Missing open/close utc timestamp'
                                                		when interval_sec < 0 then 'Invalid time stamps. close_time_utc < open_time_utc'
                                                		when interval_sec < 180 then 'Session less than three minutes long.'
                                                	end as reason
                                                from
                                                (
                                                select
                                                	b.session_id,
                                                	b.open_time_utc,
                                                	b.close_time_utc,
                                                	b.open_time_local,
                                                	b.close_time_local,
                                                	strftime( '%s', close_time_utc ) - strftime( '%s', open_time_utc ) as interval_sec
                                                from
                                                (
                                                	select 
                                                		session_id, 
                                                		count(*) as numrows
                                                	from
                                                		IDC_DATABASE.db_meta_data
                                                	group by
                                                		session_id
                                                ) a
                                                inner join	
                                                (
                                                	select 
                                                		session_id,
                                                		max(case	
                                                			when key = 'OPEN_TIME_UTC' then datetime(value)
                                                		end ) as open_time_utc,
                                                		max(case 
                                                			when key = 'CLOSE_TIME_UTC' then datetime(value)
                                                		end ) as close_time_utc,
                                                		max(case
                                                			when key = 'OPEN_TIME_LOCAL' then datetime(value)
                                                		end ) as open_time_local,
                                                		max(case
                                                			when key = 'CLOSE_TIME_LOCAL' then datetime(value)
                                                		end ) as close_time_local
                                                	from 
                                                		IDC_DATABASE.db_meta_data
                                                	group by
                                                		session_id
                                                )	b
                                                on
                                                	a.session_id = b.session_id
                                                where
                                                	a.session_id not in ( select session_id from valid_session_ids )
                                                ) qa
                                                cross join
                                                (
                                                select 
                                                	min( open_time_utc) as analysis_open_time_utc,
                                                	max( close_time_utc) as analysis_close_time_utc
                                                from	
                                                	valid_session_ids
                                                ) a";

                dbEng.RunQuery(create_invalid_session_ids);
                dbEng.RunQuery(insert_into_invalid_session_ids);

                string create_all_session_ids =
                                                    @"create table all_session_ids
                                                    (
                                                    	interval_start_utc datetime,
                                                    	interval_end_utc	datetime,
                                                    	interval_start_local datetime,
                                                    	interval_end_local	datetime,
                                                    	session_id int,
                                                    	open_time_utc datetime,
                                                    	close_time_utc datetime,
                                                    	open_time_local datetime,
                                                    	close_time_local datetime,
                                                    	interval_sec int,
                                                    	is_valid text,
                                                    	reason text
                                                    )";

                // Tags each invalid session with 'invalid' and its reason. The cross join copies
                // the single analysis_interval row onto each session, or yields nothing when that
                // view is empty.
                string insert_into_all_session_ids_inv =
                                                    @"insert into all_session_ids
                                                            select interval_start_utc,interval_end_utc,interval_start_local,interval_end_local,session_id,
                                                            open_time_utc,close_time_utc,open_time_local,close_time_local,interval_sec,'invalid' as is_valid,reason from
                                                            ( 
                                                            invalid_session_ids
                                                            cross join 
                                                            analysis_interval
                                                            )";

                // Valid sessions get 'valid' and an empty string, while invalid rows carry their
                // reason or NULL.
                string insert_into_all_session_ids = @"insert into all_session_ids
                                                        select interval_start_utc,interval_end_utc,interval_start_local,interval_end_local,session_id,
                                                        open_time_utc,close_time_utc,open_time_local,close_time_local,interval_sec,'valid','' from
                                                        ( 
                                                        valid_session_ids
                                                        cross join 
                                                        analysis_interval
                                                        )";


                dbEng.RunQuery(create_all_session_ids);
                dbEng.RunQuery(insert_into_all_session_ids_inv);
                dbEng.RunQuery(insert_into_all_session_ids);

                /*
                * Now using SQL get all the dates for the session
                */

                string create_tmp_s0_ts =
                                                        @"create table tmp_s0_ts
											(
												ts datetime
											);";

                // The local start and end of the window are the outer edges of the daily spans;
                // the recursive insert below adds the midnights between them.
                string insert_tmp_s0_ts_int_start =
                                        @"insert into tmp_s0_ts
													select
														interval_start_local
													from
														analysis_interval;";

                string insert_tmp_s0_ts_int_end =
                                        @"insert into tmp_s0_ts
													select
														interval_end_local
													from
														analysis_interval;";

                // This adds one midnight boundary for every calendar day after the start day, up
                // to and including the end date. When start and end fall on the same date, the
                // seed is NULL. Example: start 2020-01-01 09:30, end 2020-01-03 14:00
                // seeds 2020-01-02, then adds 2020-01-03, and stops there because 2020-01-03 is
                // not less than the end date.
                string recursive_insert_tmp_s0_ts =
                                        @"insert into tmp_s0_ts
											WITH RECURSIVE
											  cnt(x) AS (
											     SELECT 
													case when date( interval_end_local ) > date( interval_start_local ) then date( interval_start_local, '+1 day' ) end from analysis_interval
											     UNION ALL
											     SELECT date( x, '+1 day' ) FROM cnt, analysis_interval where x < date( interval_end_local )
											  )
											SELECT x FROM cnt;";

                // This removes the NULL seed left by the recursive insert when start and end fall
                // on the same date. It also drops boundaries more than two days past the current
                // date, so a bad close timestamp cannot produce a run of future days.
                string delete_tmp_s0_ts =
                                        @"delete from tmp_s0_ts
										where ts is NULL or ts > date('now','+2 day');";

                // The three inserts can run in any order because the next step sorts the rows. The
                // delete must run after the recursive insert so that it removes the NULL seed that
                // insert may leave.
                dbEng.RunQuery(create_tmp_s0_ts);
                dbEng.RunQuery(insert_tmp_s0_ts_int_start);
                dbEng.RunQuery(insert_tmp_s0_ts_int_end);
                dbEng.RunQuery(recursive_insert_tmp_s0_ts);
                dbEng.RunQuery(delete_tmp_s0_ts);

                /*
                 * Query to calculate length of time captured for heart beat from valid session times obtained above.
                 * Creates a tmp_s0_ts_order table where timestamps are stored in ascending order.
                 * Then calcualtes the duration between consecutive timestamps, grouped by the date (dt)
                 * of the earlier timestamp.
                 */

                string create_tmp_s0_ts_order =
                                                @"create table tmp_s0_ts_order
									(
										ts datetime
									);";

                // Inserting with ORDER BY into a fresh table gives rowids that follow ascending
                // time, and the rowid + 1 self-join below depends on this, since tmp_s0_ts keeps
                // its rows in insertion order.
                string insert_tmp_s0_ts_order =
                                        @"insert into tmp_s0_ts_order
												select ts from tmp_s0_ts order by ts asc;";

                dbEng.RunQuery(create_tmp_s0_ts_order);
                dbEng.RunQuery(insert_tmp_s0_ts_order);

                string create_tmp_dt_duration =
                                        @"create table tmp_dt_duration
												(
													dt datetime,
													duration float
												);";

                // Pairs each timestamp with the next one and stores the seconds between them under
                // the date of the earlier one, so N timestamps give N - 1 spans. Example:
                // 2020-01-01 09:30, 2020-01-02, 2020-01-03 and 2020-01-03 14:00 give 52200 s for
                // 01-01, 86400 for 01-02 and 50400 for 01-03. Two equal timestamps give a
                // zero-length span. The float column stores durations as REAL, so the later
                // percentage division does not truncate.
                string insert_into_tmp_dt_duration =
                                        @"insert into tmp_dt_duration
												select 
													date(a.ts) as dt,
													strftime( '%s', b.ts ) - strftime( '%s', a.ts ) as duration
												from
													tmp_s0_ts_order a
												inner join	
													tmp_s0_ts_order b
												on
													a.rowid + 1 = b.rowid;";
                dbEng.RunQuery(create_tmp_dt_duration);
                dbEng.RunQuery(insert_into_tmp_dt_duration);

                // Builds one row per span. The innermost query counts distinct measurement times
                // per day, validity and session for inputs described as 'HEART::BEAT:TASK::'; with
                // no % or _ the LIKE acts as an ASCII case-insensitive equality test. Counts are
                // summed per day and validity, then pivoted into valid and invalid columns at five
                // seconds per sample. Example: 8640 valid samples give 43200 s, which over an
                // 86400 s span is 50 percent. The left join keeps days without samples, and ifnull
                // turns their NULLs, and a division by zero duration, into 0.
                string query_task_stage_results =
                        @"select 
													strftime('%Y-%m-%d %H:%M:%S',a.dt) as dt,
													a.duration,
													ifnull(b.valid_on_time,0) as valid_session_on_time,
													ifnull((b.valid_on_time/a.duration)*100,0) as valid_session_pcnt_on_time,
													ifnull(b.invalid_on_time,0) as invalid_session_on_time,
													ifnull((b.invalid_on_time/a.duration)*100,0) as invalid_session_pcnt_on_time
												from tmp_dt_duration a
												left join
												(select d.dt as dt, 
												max(case when is_valid = 'valid' then ifnull(d.samples_count*5,0) else 0 end) valid_on_time,
												max(case when is_valid = 'invalid' then ifnull(d.samples_count*5,0) else 0 end) invalid_on_time
													from
													(select dt, sum(samples_count) as samples_count, is_valid
													from
													(select date(measurement_time) as dt, count(distinct a.measurement_time) as samples_count, is_valid, b.session_id
													from counters_ull_time_data a
													inner join inputs b
													on a.id_input = b.id_input and a.session_id=b.session_id
													inner join all_session_ids c
													on c.session_id=b.session_id
													where b.input_description like 'HEART::BEAT:TASK::'
													group by date(measurement_time), is_valid, b.session_id) s
													group by s.dt, is_valid) d 
													group by d.dt) b
												on a.dt=b.dt;";

                // Passes the task rows to GenerateATLOutput with the assembly version, task Id,
                // system GUID, logger, open engine, collector folder and the task file prefix.
                DataTable hbTaskAtlTableData = dbEng.RetrieveTableData(query_task_stage_results);
                GenerateATLOutput(hbTaskAtlTableData, AssemblyVersion.ToString(), Id, options.SystemGuid,
                        options.Logger, dbEng, HEARTBEAT_TASK_FILEPREFIX, options.CollectorDataLocation, true);


                // Same as the task query except that it matches 'HEART::BEAT:SERVICE::' inputs, so
                // both results share the same daily spans and session validity.
                string query_service_stage_results =
                        @"select 
													strftime('%Y-%m-%d %H:%M:%S',a.dt) as dt,
													a.duration,
													ifnull(b.valid_on_time,0) as valid_session_on_time,
													ifnull((b.valid_on_time/a.duration)*100,0) as valid_session_pcnt_on_time,
													ifnull(b.invalid_on_time,0) as invalid_session_on_time,
													ifnull((b.invalid_on_time/a.duration)*100,0) as invalid_session_pcnt_on_time
												from tmp_dt_duration a
												left join
												(select d.dt as dt, 
												max(case when is_valid = 'valid' then ifnull(d.samples_count*5,0) else 0 end) valid_on_time,
												max(case when is_valid = 'invalid' then ifnull(d.samples_count*5,0) else 0 end) invalid_on_time
													from
													(select dt, sum(samples_count) as samples_count, is_valid
													from
													(select date(measurement_time) as dt, count(distinct a.measurement_time) as samples_count, is_valid, b.session_id
													from counters_ull_time_data a
													inner join inputs b
													on a.id_input = b.id_input and a.session_id=b.session_id
													inner join all_session_ids c
													on c.session_id=b.session_id
													where b.input_description like 'HEART::BEAT:SERVICE::'
													group by date(measurement_time), is_valid, b.session_id) s
													group by s.dt, is_valid) d 
													group by d.dt) b
												on a.dt=b.dt;";

                // Goes through the same output call as the task rows; only the results and the
                // file prefix differ.
                DataTable hbServiceAtlTableData = dbEng.RetrieveTableData(query_service_stage_results);
                GenerateATLOutput(hbServiceAtlTableData, AssemblyVersion.ToString(), Id, options.SystemGuid,
                        options.Logger, dbEng, HEARTBEAT_SERVICE_FILEPREFIX, options.CollectorDataLocation, true);

                #endregion
            }
            catch (Exception e)
            {
                // Any exception from the steps above is logged as a general analyzer error with
                // the full exception text and is not rethrown. Execute then returns normally, and
                // any steps after the failing one, such as the service output, are skipped.
                LogAtlMessage(SvcLogger.LogLevel.Error,
                    SvcLogger.AtlErrorCodes.GeneralAnalyzerError,
                    "Exception while running heart beat analyzer task: " + e.ToString(), Id);
            }
            finally
            {
                // Disposal runs on success and on failure. The null check covers the case where
                // the engine constructor itself threw.
                if (dbEng != null)
                {
                    dbEng.Dispose();
                }
            }

        }
    }
}
