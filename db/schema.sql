-- ajaxLib on MariaDB: the tables behind the DB REST API (CmdDbRestApi) and the procedures that
-- the code calls, with the parameter names it binds. Loading it again keeps the data.

CREATE TABLE IF NOT EXISTS ajax_cmd (
  ajax_cmd_id CHAR(36) NOT NULL PRIMARY KEY,
  cmd_code VARCHAR(50) NOT NULL,
  cmd_axn VARCHAR(50) NOT NULL DEFAULT '',
  run_async INT NOT NULL DEFAULT 0,
  require_sess INT NOT NULL DEFAULT 0,
  handling_incoming_data INT NOT NULL DEFAULT 0,
  skip_using_db_tx INT NOT NULL DEFAULT 0,
  cache_data INT NOT NULL DEFAULT 0,
  module_id INT NOT NULL DEFAULT 0,
  is_in_use INT NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS ajax_cmd_step (
  ajax_cmd_step_id CHAR(36) NOT NULL PRIMARY KEY,
  ajax_cmd_id CHAR(36) NOT NULL,
  seq INT NOT NULL,
  sql_stm VARCHAR(255) NOT NULL,
  return_msg INT NOT NULL DEFAULT 0,
  is_finalize_step INT NOT NULL DEFAULT 0,
  json_var_name VARCHAR(50) NULL
);

CREATE TABLE IF NOT EXISTS ajax_cmd_step_param (
  ajax_cmd_step_id CHAR(36) NOT NULL,
  seq INT NOT NULL,
  caller_param_name VARCHAR(50) NOT NULL,
  param_name VARCHAR(50) NOT NULL,
  data_type VARCHAR(10) NOT NULL DEFAULT 's',
  def_value VARCHAR(255) NULL,
  is_out_param INT NOT NULL DEFAULT 0,
  out_param_name VARCHAR(50) NULL,
  get_value_from_prev_step INT NOT NULL DEFAULT 0,
  enc INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS ajax_cmd_notif (
  ajax_cmd_id CHAR(36) NOT NULL,
  notif_code VARCHAR(50) NOT NULL,
  step_seq INT NOT NULL DEFAULT 0,
  id_fld1 VARCHAR(50) NULL, id_fld2 VARCHAR(50) NULL, id_fld3 VARCHAR(50) NULL,
  id_fld4 VARCHAR(50) NULL, id_fld5 VARCHAR(50) NULL
);

CREATE TABLE IF NOT EXISTS ajax_cmd_workflow (
  ajax_cmd_id CHAR(36) NOT NULL,
  axn VARCHAR(50) NOT NULL,
  id_fld1 VARCHAR(50) NULL, id_fld2 VARCHAR(50) NULL, id_fld3 VARCHAR(50) NULL,
  id_fld4 VARCHAR(50) NULL, id_fld5 VARCHAR(50) NULL
);

CREATE TABLE IF NOT EXISTS ajax_cmd_step_setting (
  ajax_cmd_step_id CHAR(36) NOT NULL,
  setting_group VARCHAR(50) NOT NULL DEFAULT '',
  fld_name VARCHAR(50) NOT NULL,
  enc INT NOT NULL DEFAULT 0
);

-- who may run a command that requires a session: a user (uid) or a role (role_id)
CREATE TABLE IF NOT EXISTS ajax_cmd_grant (
  cmd_code VARCHAR(50) NOT NULL,
  cmd_axn VARCHAR(50) NOT NULL DEFAULT '',
  uid VARCHAR(255) NULL,
  role_id INT NULL
);

CREATE TABLE IF NOT EXISTS ajax_cmd_usage (
  usage_id INT AUTO_INCREMENT PRIMARY KEY,
  current_uid VARCHAR(255) NULL,
  ajax_cmd_id CHAR(36) NULL,
  query_param TEXT NULL,
  url VARCHAR(255) NULL,
  called_on DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- session values bound into params of the same name
CREATE TABLE IF NOT EXISTS ajax_cmd_sess (
  group_code VARCHAR(50) NOT NULL,
  sess_name VARCHAR(50) NOT NULL,
  data_type VARCHAR(10) NOT NULL DEFAULT 's'
);

DELIMITER //

-- six result sets, in the order AjaxCmdSettings.Parse reads them; the action "status" asks about
-- a run of the code's asynchronous command
DROP PROCEDURE IF EXISTS pr_ajax_cmd_settings //
CREATE PROCEDURE pr_ajax_cmd_settings(current_uid VARCHAR(255), cmd_code VARCHAR(50), cmd_axn VARCHAR(50),
  is_in_use INT, url VARCHAR(255), cmd_group VARCHAR(50))
BEGIN
  DECLARE v_id CHAR(36);
  SELECT c.ajax_cmd_id INTO v_id FROM ajax_cmd c
    WHERE c.cmd_code = cmd_code AND c.is_in_use = is_in_use
      AND (c.cmd_axn = IFNULL(cmd_axn, '') OR (cmd_axn = 'status' AND c.run_async = 1)) LIMIT 1;
  SELECT c.ajax_cmd_id, c.cmd_code, c.cmd_axn, c.run_async, c.require_sess, c.handling_incoming_data,
    c.skip_using_db_tx, c.cache_data, c.module_id FROM ajax_cmd c WHERE c.ajax_cmd_id = v_id;
  SELECT s.ajax_cmd_step_id, s.seq, s.sql_stm, s.return_msg, s.is_finalize_step, s.json_var_name
    FROM ajax_cmd_step s WHERE s.ajax_cmd_id = v_id ORDER BY s.seq;
  SELECT p.ajax_cmd_step_id, p.seq, p.caller_param_name, p.param_name, p.data_type, p.def_value,
    p.is_out_param, p.out_param_name, p.get_value_from_prev_step, p.enc
    FROM ajax_cmd_step_param p JOIN ajax_cmd_step s ON s.ajax_cmd_step_id = p.ajax_cmd_step_id
    WHERE s.ajax_cmd_id = v_id ORDER BY s.seq, p.seq;
  SELECT n.notif_code, n.step_seq, n.id_fld1, n.id_fld2, n.id_fld3, n.id_fld4, n.id_fld5
    FROM ajax_cmd_notif n WHERE n.ajax_cmd_id = v_id;
  SELECT w.id_fld1, w.id_fld2, w.id_fld3, w.id_fld4, w.id_fld5, w.axn
    FROM ajax_cmd_workflow w WHERE w.ajax_cmd_id = v_id;
  SELECT t.ajax_cmd_step_id, t.setting_group, t.fld_name, t.enc
    FROM ajax_cmd_step_setting t JOIN ajax_cmd_step s ON s.ajax_cmd_step_id = t.ajax_cmd_step_id
    WHERE s.ajax_cmd_id = v_id ORDER BY t.ajax_cmd_step_id;
END //

DROP PROCEDURE IF EXISTS pr_ajax_cmd_can_access //
CREATE PROCEDURE pr_ajax_cmd_can_access(current_uid VARCHAR(255), INOUT result TEXT, cmd_code VARCHAR(50),
  cmd_axn VARCHAR(50), role_id INT, url VARCHAR(255))
BEGIN
  IF EXISTS (SELECT 1 FROM ajax_cmd_grant g WHERE g.cmd_code = cmd_code AND g.cmd_axn = IFNULL(cmd_axn, '')
      AND (g.uid = current_uid OR g.role_id = role_id)) THEN
    SET result = 'ok';
  ELSE
    SET result = 'access_deny';
  END IF;
END //

DROP PROCEDURE IF EXISTS pr_ajax_cmd_update_usage //
CREATE PROCEDURE pr_ajax_cmd_update_usage(current_uid VARCHAR(255), ajax_cmd_id CHAR(36), query_param TEXT,
  url VARCHAR(255))
BEGIN
  INSERT INTO ajax_cmd_usage (current_uid, ajax_cmd_id, query_param, url)
    VALUES (current_uid, ajax_cmd_id, query_param, url);
END //

DROP PROCEDURE IF EXISTS pr_ajax_cmd_sess //
CREATE PROCEDURE pr_ajax_cmd_sess()
BEGIN
  SELECT group_code, sess_name, data_type FROM ajax_cmd_sess;
END //

-- the README's example (web/Global.asax): a drop-down list and a paged data list of the commands
DROP PROCEDURE IF EXISTS pr_example_cmd_cbo //
CREATE PROCEDURE pr_example_cmd_cbo()
BEGIN
  SELECT c.cmd_code AS id, CONCAT(c.cmd_code, ' ', c.cmd_axn) AS text FROM ajax_cmd c ORDER BY c.cmd_code;
END //

DROP PROCEDURE IF EXISTS pr_example_cmd_list //
CREATE PROCEDURE pr_example_cmd_list(pg_idx INT, pg_size INT, sort_fld VARCHAR(50), is_asc INT, is_in_use INT)
BEGIN
  DECLARE v_skip INT DEFAULT pg_idx * pg_size;
  SELECT c.cmd_code, c.cmd_axn, c.module_id FROM ajax_cmd c WHERE c.is_in_use = is_in_use
    ORDER BY CASE WHEN is_asc = 1 THEN IF(sort_fld = 'cmd_axn', c.cmd_axn, c.cmd_code) END,
      CASE WHEN is_asc = 0 THEN IF(sort_fld = 'cmd_axn', c.cmd_axn, c.cmd_code) END DESC
    LIMIT v_skip, pg_size;
  SELECT COUNT(*) AS rec_count FROM ajax_cmd c WHERE c.is_in_use = is_in_use;
END //

DELIMITER ;
