-- Stand-in for what the Unibase platform and the CRM hold and UniConnect's queries read:
-- users, their sign-in sessions, contacts (every chat member is one) and employees.
create table if not exists unibasecmn_users (
  userid bigint primary key,
  username text,
  photourl text,
  phonenumber text,
  emailaddress text,
  loginenabled boolean not null default true,
  isrestricteduser boolean not null default false,
  createddate timestamptz not null default clock_timestamp()
);

create table if not exists unibasecmn_sessions (
  sessionid text primary key,
  userid bigint not null references unibasecmn_users
);

create table if not exists galmeliocrm_contacts (
  contactid bigint primary key,
  contactname text
);

create table if not exists galmeliocrm_employees (
  employeeid bigint primary key
);
