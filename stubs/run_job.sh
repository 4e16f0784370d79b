#!/bin/sh
# Stand-in for the batch engine (SSIS / SQL Server Agent) that runs the configured jobs, which is not part of
# this repository. RunJobRepository starts it (Web.config appSettings run_job_command) with the arguments
#   ssis_job_no job01 job02 job03 exec_group user
# It records the run where the program shows runs: a row of tb_job_exec_log (running, then success), one row of
# tb_job_step_exec_log per active step of the job, and the job's last status in tb_job.
export PGPASSWORD=landeto
sql() {
  psql -h 127.0.0.1 -U landeto -d landeto -v ON_ERROR_STOP=1 -qtA \
    -v job="$1" -v j1="$2" -v j2="$3" -v j3="$4" -v grp="$5" -v usr="$6" -v seq="$7"
}
seq=$(sql "$@" <<'SQL'
UPDATE tb_job SET last_exec_status_key = '012|R', last_exec_date = now() WHERE ssis_job_no = :'job';
INSERT INTO tb_job_exec_log (ssis_job_no, job01, job02, job03, exec_group, exec_status_key, start_time, creator, create_time)
VALUES (:'job', NULLIF(:'j1', ''), NULLIF(:'j2', ''), NULLIF(:'j3', ''), NULLIF(:'grp', ''), '012|R', now(), :'usr', now())
RETURNING job_log_seq;
SQL
) || exit 1
sql "$1" "$2" "$3" "$4" "$5" "$6" "$seq" <<'SQL'
INSERT INTO tb_job_step_exec_log (job_log_seq, job_step_id, ssis_job_no, step, exec_status_key, start_time, end_time, creator, create_time)
SELECT :seq, job_step_id, ssis_job_no, step, '012|S', now(), now(), :'usr', now()
FROM tb_job_step WHERE ssis_job_no = :'job' AND is_active ORDER BY step;
UPDATE tb_job_exec_log SET exec_status_key = '012|S', end_time = now() WHERE job_log_seq = :seq;
UPDATE tb_job SET last_exec_status_key = '012|S' WHERE ssis_job_no = :'job';
SQL
