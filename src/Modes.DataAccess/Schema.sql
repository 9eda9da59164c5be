-- Схема PostgreSQL 15 для таблиц типизированных наборов Modes.DataAccess:
-- EquipmentsDataSet, MetadataDataSet, DataDataSet, OptionsDataSet (MODES_Layers), MaketListDataSet.
-- Имена таблиц и столбцов - в нижнем регистре без кавычек; зарезервированные слова
-- ("inner", "order", "offset", "user") - в кавычках.
-- Типы: int -> integer, string -> text, bool -> boolean, DateTime -> timestamp, Guid -> uuid, byte[] -> bytea.
-- Столбцы совпадают со столбцами типизированных таблиц (кроме вычисляемых URight и StationInners
-- у MODES_Makets): лишний столбец из SELECT * попал бы в DataSet и сорвал Merge(..., MissingSchemaAction.Error),
-- а Merge таблиц требует совпадения типов (поэтому idsource - integer, как Int32 в DataSet).
-- serial - там, где продукт добавляет строки без id (в DataSet такой id - AutoIncrement от -1).

-- EquipmentsDataSet

CREATE TABLE IF NOT EXISTS modes_objects (
    id serial PRIMARY KEY,
    -- постоянный идентификатор объекта; id - идентификатор его версии (dtlive1..dtlive2)
    "inner" integer NOT NULL,
    "order" integer,
    name text NOT NULL,
    description text,
    idobjecttype integer NOT NULL,
    higher integer,
    idarea integer,
    dtlive1 timestamp NOT NULL,
    dtlive2 timestamp
);

CREATE TABLE IF NOT EXISTS modes_constval (
    id serial PRIMARY KEY,
    -- modes_objects.id (не inner)
    idobject integer NOT NULL,
    idparam integer NOT NULL,
    value text,
    dt timestamp NOT NULL
);

-- MetadataDataSet (id задаёт продукт: max(id) + 1 в AdapterMetadata, данные НСИ)

CREATE TABLE IF NOT EXISTS modes_objecttypes (
    id integer PRIMARY KEY,
    name text,
    description text,
    xmltag text,
    infrangible boolean,
    useinui integer,
    icon bytea
);
ALTER TABLE modes_objecttypes ALTER COLUMN name DROP NOT NULL;

CREATE TABLE IF NOT EXISTS modes_objecttypes_params (
    id integer PRIMARY KEY,
    idobjecttype integer NOT NULL,
    idparam integer NOT NULL,
    -- true - условно-постоянная характеристика (MODES_ConstVal), false - переменная (MODES_VarVal)
    const boolean NOT NULL DEFAULT false,
    description text,
    "order" integer,
    dtlive1 timestamp NOT NULL,
    dtlive2 timestamp,
    input boolean NOT NULL DEFAULT false,
    required boolean NOT NULL DEFAULT false,
    -- ParamSource; 1 - значение по умолчанию при импорте НСИ (aGW_NSITask)
    idsource integer NOT NULL DEFAULT 1,
    defval text,
    defsource integer,
    donteditinui boolean NOT NULL DEFAULT false,
    -- правила отображения НСИ (XML); NULL - правил нет
    viewparamrules text
);

CREATE TABLE IF NOT EXISTS modes_objecttypesparams_task (
    id integer PRIMARY KEY,
    -- modes_objecttypes_params.id
    idotp integer NOT NULL,
    -- 0 - ВСВГО, 1 - РСВ, 2 - ОУ
    idtask integer NOT NULL,
    isclient boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS modes_objecttypesparams_area (
    id integer PRIMARY KEY,
    -- modes_objecttypes_params.id
    idotp integer NOT NULL,
    idarea integer NOT NULL,
    -- шаг значений, секунд
    step integer NOT NULL
);

CREATE TABLE IF NOT EXISTS modes_params (
    id integer PRIMARY KEY,
    name text NOT NULL,
    xmltag text,
    -- 1 - double, 2 - int, 3 - bool, 4 - string, 5 - DateTime, иначе перечисление
    idvaluetype integer NOT NULL
);

CREATE TABLE IF NOT EXISTS modes_valuetypes (
    id integer PRIMARY KEY,
    name text,
    description text
);

CREATE TABLE IF NOT EXISTS modes_enumvalues (
    -- значение перечисления (уникально в пределах idvaluetype и версии dtlive1)
    id integer,
    idvaluetype integer,
    name text NOT NULL,
    description text,
    dtlive1 timestamp,
    dtlive2 timestamp,
    PRIMARY KEY (idvaluetype, id, dtlive1)
);

-- DataDataSet (строку задают 5 ключевых столбцов, как VarValDicKey; id нет)

CREATE TABLE IF NOT EXISTS modes_varval (
    -- inner объекта
    idobject integer,
    idparam integer,
    idlayer integer,
    -- ValueSource
    idsource integer,
    dt timestamp,
    value text,
    manual boolean NOT NULL DEFAULT false,
    "user" integer,
    comment text,
    PRIMARY KEY (idobject, idparam, idlayer, idsource, dt)
);

-- OptionsDataSet

CREATE TABLE IF NOT EXISTS modes_layers (
    id integer PRIMARY KEY,
    idtask integer NOT NULL,
    name text NOT NULL,
    localoffset integer NOT NULL,
    "offset" integer NOT NULL,
    idarea integer NOT NULL,
    -- ModesTreeKind: 0 - не задан, 1 - все, 2 - экспорт, 3 - архив
    idtreekind integer NOT NULL,
    -- DayOfWeek
    day integer,
    period integer
);

-- MaketListDataSet и их копии OffLine (те же столбцы)

CREATE TABLE IF NOT EXISTS modes_makets (
    mrid uuid PRIMARY KEY,
    dtcreated timestamp,
    dtreceived timestamp,
    dtsent timestamp,
    dttarget timestamp NOT NULL,
    -- биты StatePosted | StateProceed
    state integer NOT NULL,
    idtask integer NOT NULL,
    aftergateclosed boolean,
    sender text,
    comment text,
    checkpassed boolean,
    sigvalid boolean,
    idlayer integer,
    stationcount integer NOT NULL DEFAULT 0,
    hasstationdata boolean NOT NULL DEFAULT false,
    isstationmaket boolean NOT NULL DEFAULT false,
    idlayeraccepted integer,
    idarea integer NOT NULL,
    innercc text,
    mppmreply text
);

CREATE TABLE IF NOT EXISTS modes_maketsaccept (
    id serial PRIMARY KEY,
    -- modes_makets.mrid
    mridmaket uuid NOT NULL,
    idobject integer NOT NULL,
    idlayer integer NOT NULL
);

CREATE TABLE IF NOT EXISTS modes_maketobjects (
    id serial PRIMARY KEY,
    -- modes_makets.mrid
    maketmrid uuid NOT NULL,
    -- inner объекта
    idobject integer NOT NULL,
    childmaket uuid
);

CREATE TABLE IF NOT EXISTS modes_maketvalues (
    id serial PRIMARY KEY,
    -- modes_makets.mrid
    maketmrid uuid NOT NULL,
    idobject integer NOT NULL,
    idparam integer NOT NULL,
    -- ValueSource
    idsource integer NOT NULL,
    idlayer integer NOT NULL,
    dt timestamp NOT NULL,
    value text,
    manual boolean,
    comment text
);

CREATE TABLE IF NOT EXISTS modes_childmakets (
    id serial PRIMARY KEY,
    -- modes_makets.mrid
    maketmrid uuid NOT NULL
);

CREATE TABLE IF NOT EXISTS modes_maketsoffline (
    mrid uuid PRIMARY KEY,
    dtcreated timestamp,
    dtreceived timestamp,
    dtsent timestamp,
    dttarget timestamp NOT NULL,
    state integer NOT NULL,
    idtask integer NOT NULL,
    aftergateclosed boolean,
    sender text,
    comment text,
    checkpassed boolean,
    sigvalid boolean,
    idlayer integer,
    stationcount integer NOT NULL DEFAULT 0,
    hasstationdata boolean NOT NULL DEFAULT false,
    isstationmaket boolean NOT NULL DEFAULT false,
    idlayeraccepted integer,
    idarea integer NOT NULL,
    innercc text,
    mppmreply text
);

CREATE TABLE IF NOT EXISTS modes_maketsacceptoffline (
    id serial PRIMARY KEY,
    mridmaket uuid NOT NULL,
    idobject integer NOT NULL,
    idlayer integer NOT NULL
);

CREATE TABLE IF NOT EXISTS modes_maketobjectsoffline (
    id serial PRIMARY KEY,
    maketmrid uuid NOT NULL,
    idobject integer NOT NULL,
    childmaket uuid
);

CREATE TABLE IF NOT EXISTS modes_maketvaluesoffline (
    id serial PRIMARY KEY,
    maketmrid uuid NOT NULL,
    idobject integer NOT NULL,
    idparam integer NOT NULL,
    idsource integer NOT NULL,
    idlayer integer NOT NULL,
    dt timestamp NOT NULL,
    value text,
    manual boolean,
    comment text
);

CREATE TABLE IF NOT EXISTS modes_childmaketsoffline (
    id serial PRIMARY KEY,
    maketmrid uuid NOT NULL
);

-- Версия метаданных по зонам (ManagerMetadataSql.GetMetaDataVersion)
CREATE TABLE IF NOT EXISTS modes_metadataversion (
    idarea integer PRIMARY KEY,
    version timestamp NOT NULL
);

-- Таблицы ASP.NET Membership/Roles и таблицы привязки пользователей к станциям (PostgreSQL 15),
-- только столбцы, которые читают и пишут запросы ManagerMaketList (GetMaketsWithStationsInner, GetGuidRgt,
-- GetStationUnSendMaketByDate), AdapterSecurity (SetUsers, RemoveUsers, FillAdditionalData) и AspSqlRoleProvider
-- (карточка пользователя с числовым id, описание и функции роли).
-- Имена - в нижнем регистре без кавычек; uniqueidentifier -> uuid, nvarchar -> text.

CREATE TABLE IF NOT EXISTS aspnet_users (
    userid uuid PRIMARY KEY,
    loweredusername text NOT NULL,
    id serial UNIQUE,
    name text,
    description text,
    email text,
    phone text,
    comment text,
    password text,
    islocaluser boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS aspnet_roles (
    roleid uuid PRIMARY KEY,
    rolename text NOT NULL,
    description text,
    functions text[]
);

CREATE TABLE IF NOT EXISTS aspnet_usersinroles (
    userid uuid NOT NULL,
    roleid uuid NOT NULL,
    PRIMARY KEY (userid, roleid)
);

-- станции (modes_objects."inner"), закреплённые за пользователем
CREATE TABLE IF NOT EXISTS aspnet_usersinmap (
    userlogin text NOT NULL,
    idinnerstation integer NOT NULL
);

-- роли, снятые с пользователя на станции; roleid - имя роли (сравнивается с aspnet_roles.rolename)
CREATE TABLE IF NOT EXISTS aspnet_usersexcluderoles (
    userlogin text NOT NULL,
    idinnerstation integer NOT NULL,
    roleid text NOT NULL
);

-- Журнал событий (AdapterEvents, ManagerEventsSql): справочник категорий, типов событий (id = Modes.EventType)
-- и их параметров; события и значения их параметров (параметр-список - несколько строк с одним idparam)

CREATE TABLE IF NOT EXISTS modes_eventcategories (
    id integer PRIMARY KEY,
    name text NOT NULL
);

CREATE TABLE IF NOT EXISTS modes_eventtypes (
    id integer PRIMARY KEY,
    idcategory integer NOT NULL REFERENCES modes_eventcategories (id),
    name text NOT NULL
);

CREATE TABLE IF NOT EXISTS modes_eventtypeparams (
    idevent integer NOT NULL REFERENCES modes_eventtypes (id),
    id integer NOT NULL,
    name text NOT NULL,
    listparam boolean NOT NULL DEFAULT false,
    description text,
    PRIMARY KEY (idevent, id)
);

CREATE TABLE IF NOT EXISTS modes_event (
    id serial PRIMARY KEY,
    evid integer NOT NULL,
    "user" text,
    "time" timestamp NOT NULL,
    message text,
    host text
);

CREATE TABLE IF NOT EXISTS modes_eventparams (
    idevent integer NOT NULL REFERENCES modes_event (id),
    idparam integer NOT NULL,
    value text
);

-- Внешние модули, слои и задачи, расписание запросов к шлюзу (AdapterModules, AdapterOptions, AdapterSchedule)

-- сборка модуля name ('check', 'calc', 'autofill'), действующая с dt
CREATE TABLE IF NOT EXISTS modes_modules (
    id serial PRIMARY KEY,
    name text NOT NULL,
    dt timestamp NOT NULL,
    module bytea,
    UNIQUE (name, dt)
);

CREATE TABLE IF NOT EXISTS modes_tasks (
    id integer PRIMARY KEY,
    name text NOT NULL
);

-- ограничение слоя шлюзом: type 0 - смещение оповещения, 1 - системное смещение слоя (минуты от начала целевых суток)
CREATE TABLE IF NOT EXISTS modes_gatewaylayer (
    idlayer integer NOT NULL,
    type integer NOT NULL,
    "offset" integer NOT NULL,
    PRIMARY KEY (idlayer, type)
);

-- расписание запросов к шлюзу: type - ScheduleType, dayquery - DayOfWeek, timequery - минуты от начала суток
CREATE TABLE IF NOT EXISTS modes_schedule (
    id integer PRIMARY KEY,
    type integer NOT NULL,
    dayquery integer NOT NULL,
    timequery integer NOT NULL,
    dttargetoffset integer NOT NULL,
    uidquery text NOT NULL,
    description text,
    idarea integer NOT NULL
);

CREATE TABLE IF NOT EXISTS modes_scheduleversion (
    idarea integer PRIMARY KEY,
    version timestamp NOT NULL
);

-- Плановые графики (ManagerPlan): факторы, версии графиков по суткам и типам, значения версий

CREATE TABLE IF NOT EXISTS modes_planfactors (
    id integer PRIMARY KEY,
    name text NOT NULL,
    description text,
    defaultcolourname text
);

CREATE TABLE IF NOT EXISTS modes_planversions (
    id serial PRIMARY KEY,
    -- сутки (начало местных суток в системном времени)
    day timestamp NOT NULL,
    -- версия графика (время составления)
    dtrecived timestamp NOT NULL,
    -- PlanType
    type integer NOT NULL
);

CREATE TABLE IF NOT EXISTS modes_planvalues (
    -- modes_planversions.id
    idversion integer NOT NULL,
    objtype integer NOT NULL,
    objname text NOT NULL,
    idfactor integer NOT NULL,
    -- конец интервала значения
    dt timestamp NOT NULL,
    value double precision NOT NULL
);

-- Заявки на ремонт (AdapterZVK, ManagerZVKSql): заявки, справочники, связь оборудования и атрибутов;
-- соответствие видов ремонта и системные параметры (ManagerOptionsSql.GetZVKRepairTypeMapping, GetSysOptions)

CREATE TABLE IF NOT EXISTS modes_zvkbody (
    -- id заявки в ПК Заявки
    id integer PRIMARY KEY,
    idinnerequipment integer NOT NULL,
    -- ModelType подсистемы оборудования
    modeltype integer NOT NULL,
    -- оборудование ПК Заявки (modes_zvkobjectsmap.deviceid)
    deviceid integer NOT NULL,
    repairtype integer NOT NULL,
    writedate timestamp NOT NULL,
    selfnumber integer NOT NULL,
    aliennumber integer NOT NULL,
    userstate integer NOT NULL,
    workstate integer NOT NULL,
    devicestate text,
    createdate timestamp NOT NULL,
    -- даты заявки в системном времени
    plandatebegin timestamp,
    plandateend timestamp,
    needrepairdatebegin timestamp,
    needrepairdateend timestamp,
    permitrepairdatebegin timestamp,
    permitrepairdateend timestamp,
    factrepairdatebegin timestamp,
    factrepairdateend timestamp,
    enterprisename text,
    zvkcategory integer NOT NULL,
    condconstruction text,
    devicetypeid integer NOT NULL,
    contentworks text,
    secureinstructions text,
    relayinstructions text,
    operationalinstructions text,
    remaininwork text,
    derivedfromwork text,
    power double precision,
    powerdown double precision,
    gtpgvalues text
);

CREATE TABLE IF NOT EXISTS modes_zvkobjectsmap (
    id serial PRIMARY KEY,
    deviceid integer NOT NULL,
    ident text NOT NULL,
    idinnerequipment integer NOT NULL,
    modeltype integer NOT NULL
);

-- атрибут заявки (свойство Modes.ZVKHeader) - имя характеристики объекта
CREATE TABLE IF NOT EXISTS modes_zvkparamsmap (
    attrzvk text NOT NULL,
    autofill boolean NOT NULL,
    nameparam text NOT NULL,
    "order" integer NOT NULL
);

CREATE TABLE IF NOT EXISTS modes_zvkcategory (
    id integer PRIMARY KEY,
    ident text NOT NULL,
    description text
);

CREATE TABLE IF NOT EXISTS modes_zvkuserstate (
    id integer PRIMARY KEY,
    ident text NOT NULL,
    description text
);

CREATE TABLE IF NOT EXISTS modes_zvkworkstate (
    id integer PRIMARY KEY,
    ident text NOT NULL,
    description text
);

CREATE TABLE IF NOT EXISTS modes_zvkrepairtype (
    id integer PRIMARY KEY,
    ident text NOT NULL,
    description text
);

-- вид ремонта ПК Заявки (zvkident) - вид ремонта Системы (modesident) для подсистемы и типа объекта
CREATE TABLE IF NOT EXISTS modes_zvkrepairtypemapping (
    idobjecttype integer NOT NULL,
    modeltype integer NOT NULL,
    zvkident text NOT NULL,
    modesident text NOT NULL
);

-- системные параметры: zvkTimeZone, zvkTimeZone2 - смещение местного времени заявок (часы) первой и второй синхронной зоны
CREATE TABLE IF NOT EXISTS modes_options (
    name text PRIMARY KEY,
    value text
);

-- Бизнес-процессы (AdapterBusinessProcesses, BusinessProcessesManagerSql): описания процессов - задача планирования
-- (ModesTaskType 0..2), станции, этапы по порядку с функциями (FunctionType) и участниками; экземпляры процессов
-- по станции и суткам (dt - начало московских суток в системном времени)

CREATE TABLE IF NOT EXISTS modes_processhead (
    id serial PRIMARY KEY,
    idtask integer NOT NULL,
    description text,
    shortname text NOT NULL,
    enabled boolean NOT NULL
);

CREATE TABLE IF NOT EXISTS modes_processstation (
    id serial PRIMARY KEY,
    -- modes_objects."inner" станции
    innerstation integer NOT NULL,
    idph integer NOT NULL REFERENCES modes_processhead (id) ON DELETE CASCADE,
    -- область станции: 0, 1 (слои области)
    idarea integer NOT NULL,
    stationdescriber text,
    UNIQUE (innerstation, idph)
);

CREATE TABLE IF NOT EXISTS modes_processstage (
    id serial PRIMARY KEY,
    idph integer NOT NULL REFERENCES modes_processhead (id) ON DELETE CASCADE,
    description text,
    shortname text NOT NULL,
    -- минуты до автоматического перехода на следующий этап (меньше 10 - без ограничения)
    timelimit integer NOT NULL,
    "order" integer NOT NULL
);

CREATE TABLE IF NOT EXISTS modes_processstagefunction (
    idps integer NOT NULL REFERENCES modes_processstage (id) ON DELETE CASCADE,
    function integer NOT NULL,
    PRIMARY KEY (idps, function)
);

CREATE TABLE IF NOT EXISTS modes_processstageuser (
    id serial PRIMARY KEY,
    login text NOT NULL,
    idps integer NOT NULL REFERENCES modes_processstage (id) ON DELETE CASCADE,
    UNIQUE (login, idps)
);

CREATE TABLE IF NOT EXISTS modes_process (
    id serial PRIMARY KEY,
    -- modes_processhead.id; текущий (idps) и предыдущий (idpspreview) этапы; у завершённого процесса idps пуст
    idph integer,
    idps integer,
    idpspreview integer,
    mrid uuid,
    login text NOT NULL,
    description text,
    innerstation integer NOT NULL,
    dt timestamp NOT NULL,
    -- задача отправленного макета и время отправки
    sendtask integer,
    maketsending integer NOT NULL DEFAULT 0,
    dtsent timestamp,
    dtchange timestamp
);

-- Шлюз СО (AGW_ConnectionPoolManager, GateWayManager, ManagerBack53500, ManagerOriginals): адреса шлюзов, подключения
-- участников, сертификаты, абоненты макетов, состав шлюзов, параметры обмена, версии с квитанциями, архив оригиналов

-- idgate - шлюз (у одного шлюза может быть несколько адресов); idarea - синхронная зона
CREATE TABLE IF NOT EXISTS modes_gateway (
    id serial PRIMARY KEY,
    idgate integer NOT NULL,
    gateurl text NOT NULL,
    gatereverseurl text,
    description text NOT NULL,
    idarea integer,
    mailabonents text
);

-- подключение участника clientid (modes_objects.name) к адресу idgateuri (modes_gateway.id) шлюза idgate
CREATE TABLE IF NOT EXISTS modes_gatewayconnect (
    id serial PRIMARY KEY,
    clientid text NOT NULL,
    idgate integer NOT NULL,
    idgateuri integer NOT NULL,
    abonentto text NOT NULL,
    abonentfrom text NOT NULL,
    abonentack text,
    gateusername text,
    gatepassword text,
    -- modes_certificates.id сертификата НСИ
    certnsi integer
);

-- сертификат (субъект name, серийный номер serial) с закрытым ключом - в хранилище My пользователя, от имени которого работает сервер
CREATE TABLE IF NOT EXISTS modes_certificates (
    id serial PRIMARY KEY,
    name text,
    serial text,
    description text
);

-- сертификат пользователя для задачи task (GateTasks 0..5) подключения gatewaycp (modes_gatewayconnect.id)
CREATE TABLE IF NOT EXISTS modes_gwobjectusercertificate (
    gatewaycp integer NOT NULL,
    "user" text NOT NULL,
    task integer NOT NULL,
    certificate integer
);

CREATE TABLE IF NOT EXISTS modes_maketabonents (
    id serial PRIMARY KEY,
    idgate integer NOT NULL,
    date timestamp NOT NULL,
    name text NOT NULL
);

-- станция name (modes_objects.name) закреплена за шлюзом gate
CREATE TABLE IF NOT EXISTS modes_gateinfrmember (
    name text NOT NULL,
    gate integer NOT NULL
);

-- параметры обмена (одна строка; без строки - по умолчанию): повторные опросы в окне, минуты до повтора после ошибки
-- (-1 - нарастающая пауза), сохранение ответов, proxy, почта макетов
CREATE TABLE IF NOT EXISTS modes_autoupdategw (
    pgcheck boolean NOT NULL DEFAULT false,
    backcheck boolean NOT NULL DEFAULT false,
    pgreset integer NOT NULL DEFAULT -1,
    backreset integer NOT NULL DEFAULT -1,
    saveforcedbackpgmppmreply boolean NOT NULL DEFAULT false,
    saverefusemaket boolean NOT NULL DEFAULT false,
    useproxy boolean NOT NULL DEFAULT false,
    proxyaddress text,
    proxyusername text,
    proxypassword text,
    proxyusentlm boolean NOT NULL DEFAULT false,
    maketmailsmtpserver text,
    maketmailsmtpport integer NOT NULL DEFAULT 25,
    maketmailsmtpauth boolean NOT NULL DEFAULT false,
    maketmailsmtpuser text,
    maketmailsmtppass text,
    maketmailfrom text
);

-- версии данных шлюза и квитанции: gatetask 1 - ПГ (xtask - PlanType), 2 - обратный ход (xtask - ModesTaskType);
-- acclevel null - квитанция не отправлена
CREATE TABLE IF NOT EXISTS modes_gatetaskversion (
    id serial PRIMARY KEY,
    gatetask integer NOT NULL,
    xtask integer NOT NULL,
    clientid text NOT NULL,
    dttarget timestamp NOT NULL,
    version timestamp NOT NULL,
    idgate integer NOT NULL,
    "inner" integer NOT NULL,
    acclevel integer
);

-- оригиналы обмена: type - OriginalStorageType, data - документ, soresponse - ответ шлюза (UTF-16, GZip)
CREATE TABLE IF NOT EXISTS modes_originals (
    id serial PRIMARY KEY,
    dttarget timestamp NOT NULL,
    type integer NOT NULL,
    idgate integer NOT NULL,
    dt timestamp NOT NULL,
    data bytea,
    soresponse bytea,
    author text
);

-- Импорт из СО и межуровневый обмен (AdapterImportSO): источник оригинала (автор - абонент, idsource - его номер документа);
-- абоненты и станции (внутренние коды), чьё оборудование абонент присылает
ALTER TABLE modes_originals ADD COLUMN IF NOT EXISTS idsource integer;

CREATE TABLE IF NOT EXISTS modes_interlevelabonents (
    id integer PRIMARY KEY,
    sql_uid uuid NOT NULL UNIQUE
);

CREATE TABLE IF NOT EXISTS modes_interlevelobjects (
    idabonent integer NOT NULL,
    idinner integer NOT NULL
);

-- Задачи НСИ и новостей шлюза СО (AGW_NSITask, AGW_NewsTask): версии реестра оборудования и графиков разворота станций,
-- версии модулей, графики разворота (ManagerGI), новости и их версии по шлюзам (ManagerNews);
-- даты последнего обновления НСИ и новостей - в modes_options (LastNSISyncDate, LastNewsSyncDate)

-- name - станция (modes_objects.name); версии со шлюза: version - реестра оборудования, versiongi - графиков разворота
CREATE TABLE IF NOT EXISTS modes_equipmentversion (
    name text PRIMARY KEY,
    version timestamp,
    versiongi timestamp
);

-- module - ModesModule (0 - автозаполнение, 1 - дорасчёт, 2 - проверка)
CREATE TABLE IF NOT EXISTS modes_moduleversion (
    module integer PRIMARY KEY,
    version timestamp NOT NULL
);

-- график разворота главного объекта mainobj (modes_objects."inner")
CREATE TABLE IF NOT EXISTS modes_powerplan (
    id serial PRIMARY KEY,
    mainobj integer NOT NULL,
    "order" integer NOT NULL,
    type integer NOT NULL,
    comment text,
    statecontrolfrom integer NOT NULL,
    statecontrolto integer,
    statedescription text,
    analyzeparam integer NOT NULL,
    analyzeparamvalues text
);

CREATE TABLE IF NOT EXISTS modes_powerplanobj (
    idplan integer NOT NULL,
    "inner" integer NOT NULL
);

-- точка характеристики idparam объекта: time - от начала разворота
CREATE TABLE IF NOT EXISTS modes_powerplanvalue (
    idplan integer NOT NULL,
    "inner" integer NOT NULL,
    idparam integer NOT NULL,
    time integer NOT NULL,
    value double precision NOT NULL
);

-- новость СО со шлюза idgate (body - текст новости)
CREATE TABLE IF NOT EXISTS modes_news (
    id serial PRIMARY KEY,
    uid uuid NOT NULL UNIQUE,
    created timestamp NOT NULL,
    modified timestamp NOT NULL,
    published timestamp NOT NULL,
    caption text,
    body text,
    author text,
    idgate integer NOT NULL,
    isread boolean NOT NULL DEFAULT false
);

CREATE TABLE IF NOT EXISTS modes_newsversion (
    idgate integer PRIMARY KEY,
    version timestamp NOT NULL
);
