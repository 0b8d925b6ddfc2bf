-- UniConnect's chat tables (their entities' columns and the platform's audit columns) and the
-- contact view that ChatContact reads. Load after stubs/Unibase/schema.sql.
create table if not exists unibasenotify_chatgroups (
  chatgroupid bigserial primary key,
  groupname text,
  isprivate boolean not null default false,
  lastmessage text,
  recipient1 bigint not null default 0,
  recipient2 bigint not null default 0,
  messagelastupdateddate text,
  photourl text,
  tenantid bigint,
  versionguid text,
  statusid integer not null default 0,
  createdby bigint,
  createddate timestamptz not null default clock_timestamp(),
  lastupdatedby bigint,
  lastupdateddate timestamptz
);

create table if not exists unibasenotify_chatrecipients (
  chatrecipientid bigserial primary key,
  chatgroupid bigint not null default 0,
  recipientid bigint not null default 0,
  lastseen text,
  isadmin boolean not null default false,
  ismute boolean not null default false,
  userstatusid integer not null default 0,
  lastmessage text,
  draftmessage text,
  isblock boolean not null default false,
  tenantid bigint,
  versionguid text,
  statusid integer not null default 0,
  createdby bigint,
  createddate timestamptz not null default clock_timestamp(),
  lastupdatedby bigint,
  lastupdateddate timestamptz
);

create table if not exists unibasenotify_chats (
  chatid text primary key,
  message text,
  messagestatusid integer not null default 0,
  messagedelivereddate text,
  messagereaddate text,
  messagesentdate timestamptz,
  users text,
  recievedusers text,
  readusers text,
  chatgroupid bigint not null default 0,
  fromuserid bigint not null default 0,
  fromusername text,
  touserid bigint not null default 0,
  filepath text,
  filename text,
  filetype text,
  clearchatfor text,
  isdelete boolean not null default false,
  isedit boolean not null default false,
  deliveredby text,
  readby text,
  commentchatid text,
  groupmessagetype integer not null default 0,
  messagetype integer not null default 0,
  lastseen text,
  quotedmessage text,
  tempid text,
  isstared text,
  blockedcontacts text,
  tenantid bigint,
  versionguid text,
  statusid integer not null default 0,
  createdby bigint,
  createddate timestamptz not null default clock_timestamp(),
  lastupdatedby bigint,
  lastupdateddate timestamptz
);

-- Users with their recipient rows and groups.
create or replace view vw_unibasenotify_chatcontactinfo as
select u.userid as contactid, u.username as contactname, u.photourl, u.phonenumber, u.emailaddress as emailid,
       u.loginenabled as isloginenabled, u.isrestricteduser,
       r.chatgroupid, r.isblock, r.ismute, r.draftmessage, r.lastseen, r.lastmessage,
       g.groupname, g.isprivate, g.messagelastupdateddate, r.createdby, r.createddate
from unibasecmn_users u
left join unibasenotify_chatrecipients r on r.recipientid = u.userid
left join unibasenotify_chatgroups g on g.chatgroupid = r.chatgroupid;
