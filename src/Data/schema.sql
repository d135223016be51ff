-- Schema of the user database (main) and of the reference database (attached as refdb).
-- DatabaseManager runs this file after ATTACH when either database is below its level, so every
-- statement can be run again without harm.
-- Only the tables and columns named by the scripts' SQL and by DatabaseManager.
-- Ids are INTEGER; attribs.value stays TEXT (it holds words such as 'flybarctrl' and numbers
-- written as text such as '6.0'; sum(value) still adds them).

-- settings: ApplicationManager_Model.cs (update ... where param = 'fsaa');
-- DatabaseManager (GetSetting, GetSettingAsBool, SetSetting, HasSetting).
CREATE TABLE IF NOT EXISTS settings (
	param TEXT PRIMARY KEY,
	value TEXT
);

-- sim_states: rows 'model_id' and 'scene_id'. LoadingManager.cs (update ... where param = 'model_id');
-- ComponentConfigPanel.cs, ComponentConfigFlybarless.cs, ComponentConfigFuel.cs,
-- ComponentConfigGovernor.cs, ComponentConfigPinion.cs, QuickFlybarless.cs (subselects);
-- DatabaseManager (GetCurrentModelId, GetCurrentSceneId, SetCurrentSceneId, GetCurrentSceneName,
-- GetCurrentModelResource). The scripts only update 'model_id', so both rows exist from the start.
CREATE TABLE IF NOT EXISTS sim_states (
	param TEXT PRIMARY KEY,
	value TEXT
);
INSERT OR IGNORE INTO sim_states (param, value) VALUES ('model_id', NULL);
INSERT OR IGNORE INTO sim_states (param, value) VALUES ('scene_id', NULL);

-- attribs: attribute rows of the user's configured models; applied is 'true' or 'false' (pending).
-- ComponentConfigPanel.cs, ComponentConfigFlybarless.cs, ComponentConfigFuel.cs,
-- ComponentConfigGovernor.cs, ComponentConfigMotorMount.cs, ComponentConfigPinion.cs,
-- ComponentConfigServo.cs, ComponentConfigServoHorn.cs, QuickFlybarless.cs.
CREATE TABLE IF NOT EXISTS attribs (
	title TEXT,
	value TEXT,
	ref_component_id INTEGER,
	model_id INTEGER,
	configured_model_id INTEGER,
	applied TEXT
);

-- configured_models: components of the user's configured models, ordered by lft.
-- ComponentConfigServo.cs, ComponentConfigServoHorn.cs.
CREATE TABLE IF NOT EXISTS configured_models (
	id INTEGER PRIMARY KEY,
	lft INTEGER,
	channel INTEGER
);

-- models: the user's models (id = sim_states 'model_id'); resource is a path whose file name is
-- the bundle name. DatabaseManager (GetCurrentModelResource, GetModelResource, SetupEnabledModels).
CREATE TABLE IF NOT EXISTS models (
	id INTEGER PRIMARY KEY,
	resource TEXT,
	enabled INTEGER
);

-- sceneries: DatabaseManager (GetCurrentSceneName, GetSceneNameFromId).
CREATE TABLE IF NOT EXISTS sceneries (
	id INTEGER PRIMARY KEY,
	name TEXT
);

-- refdb.attribs: attribute rows of the reference models. ComponentConfigPinion.cs.
CREATE TABLE IF NOT EXISTS refdb.attribs (
	title TEXT,
	value TEXT,
	model_id INTEGER,
	applied TEXT
);

-- refdb.models: the reference models. DatabaseManager (GetReferenceModelResource, SetupEnabledModels).
CREATE TABLE IF NOT EXISTS refdb.models (
	id INTEGER PRIMARY KEY,
	resource TEXT,
	enabled INTEGER
);
