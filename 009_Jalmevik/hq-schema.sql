-- The head office's tables that no DDL of the suite defines (the vendor ships them in its update
-- packages): load it into db<corpid> after the PUMA schema (puma-schema.sh), which the head office
-- shares with the stores. It also makes unpointx, the corp registry ([ServerConfig] servers read
-- unpointx.system_config, code CORPID). Each table holds the columns the code reads or writes.
--   009_Jalmevik/puma-schema.sh | mariadb ... db500001
--   mariadb ... db500001 < 009_Jalmevik/hq-schema.sql
create database if not exists unpointx;
create table if not exists unpointx.system_config (
	corpid varchar(16) not null default '',
	code varchar(30) not null primary key,
	message varchar(500) null,
	state varchar(10) not null default '正常'
);

-- Columns the head office's copies of the store tables have beside the store's.
alter table sell_waste_day add column if not exists moditime timestamp not null default current_timestamp on update current_timestamp;
alter table sell_data add column if not exists organ varchar(16) not null default '';
alter table salefq_info add column if not exists price numeric(12,2) null, add column if not exists memprice numeric(12,2) null;
alter table commodity add column if not exists grade varchar(20) null, add column if not exists main_barcode varchar(40) null;

-- Sales moved out of sell_waste_day.
create table if not exists sell_waste_all like sell_waste_day;

-- Settings of the programs' windows (w_print_main AutoPrintLabel, LabelStyleFile, ...; winpuma PriceTagType).
create table if not exists window_config (
	corpid varchar(16) not null,
	appname varchar(20) not null default '',
	window varchar(40) not null,
	code varchar(40) not null,
	organ varchar(16) not null default '',
	message varchar(500) null,
	primary key (corpid, appname, window, code, organ)
);

-- Bills posted from an uploaded datachange bill: stock checks (sourceid = the datachange id) and the posting log.
create table if not exists check_fath (
	id varchar(32) not null primary key,
	sourceid varchar(40) null,
	organ varchar(16) null,
	depart varchar(16) null,
	busdate datetime null,
	moditime timestamp not null default current_timestamp on update current_timestamp,
	key check_fath_sourceid (sourceid)
);
create table if not exists datachange_proclog (
	id varchar(40) not null primary key,
	command varchar(40) null,
	moditime timestamp not null default current_timestamp on update current_timestamp
);

create table if not exists personnel (
	corpid varchar(16) not null,
	code varchar(20) not null primary key,
	name varchar(30) null,
	password varchar(40) null,
	sex varchar(2) null, id_type varchar(10) null, id_card varchar(30) null, birthday datetime null, folk varchar(10) null,
	appointment varchar(20) null, department varchar(20) null, workphone varchar(30) null, homephone varchar(30) null,
	mobile varchar(30) null, email varchar(50) null, qq varchar(20) null, address varchar(100) null,
	indate datetime null, outdate datetime null,
	state varchar(10) not null default '正常',
	remark varchar(100) null, operator varchar(20) null, nature varchar(20) null, appname varchar(20) null,
	type varchar(10) not null default '用户', pur_group varchar(40) null, receive_group varchar(40) null,
	recdate datetime null,
	moditime timestamp not null default current_timestamp on update current_timestamp
);

create table if not exists provider (
	corpid varchar(16) not null,
	code varchar(20) not null primary key,
	name varchar(60) null, jyfs varchar(10) null, linkman varchar(30) null, fax varchar(30) null,
	phone varchar(30) null, handset varchar(30) null, address varchar(100) null,
	state varchar(10) not null default '正常',
	moditime timestamp not null default current_timestamp on update current_timestamp
);
create table if not exists provider_pass (
	corpid varchar(16) not null,
	code varchar(20) not null primary key,
	password varchar(40) null,
	state varchar(10) not null default '正常',
	moditime timestamp not null default current_timestamp on update current_timestamp
);
create table if not exists provider_price (
	corpid varchar(16) not null,
	id varchar(32) not null default '',
	organ varchar(16) not null default '',
	provider varchar(20) not null,
	code varchar(20) not null,
	costprice numeric(12,4) null, price numeric(12,2) null, memprice numeric(12,2) null,
	rate numeric(8,4) null, rate_bd numeric(8,4) null, otherrate numeric(8,4) null,
	busdate datetime null, amount numeric(12,4) null, notes varchar(100) null, recdate datetime null,
	type varchar(20) null, zgcode varchar(20) null,
	state varchar(10) not null default '正常',
	kd varchar(80) not null default '',
	moditime timestamp not null default current_timestamp on update current_timestamp,
	primary key (id, organ, provider, code)
);

-- Goods a store sells in the online mall, and the stock per store.
create table if not exists shop_comm (
	organ varchar(16) not null,
	depart varchar(16) not null default '',
	code varchar(20) not null,
	kd varchar(60) not null default '',
	moditime timestamp not null default current_timestamp on update current_timestamp,
	primary key (organ, code)
);
create table if not exists cur_stock (
	id varchar(32) not null default '',
	organ varchar(16) not null,
	depart varchar(16) not null default '',
	code varchar(20) not null,
	amount numeric(14,4) not null default 0,
	sum_cost numeric(14,2) not null default 0,
	provider varchar(20) null, jyfs varchar(10) null,
	primary key (organ, depart, code)
);

-- The handhelds and other devices that sign in (AuthenDevice).
create table if not exists sys_device (
	corpid varchar(16) not null,
	appname varchar(20) not null default '',
	devid varchar(64) not null,
	devface varchar(40) null, mark varchar(40) null, model varchar(40) null, imei varchar(40) null,
	phone varchar(30) null, mac varchar(40) null, ipaddress varchar(40) null,
	UserId varchar(20) null, UserName varchar(30) null,
	state varchar(10) not null default '待审核',
	remark varchar(100) null,
	moditime timestamp not null default current_timestamp on update current_timestamp,
	firstregist_time datetime null, lastlogin_time datetime null, losedate datetime null,
	primary key (corpid, devid, appname)
);

-- The card server's tables the stored-value card provider (储值卡, n_onlinepay_prinelix) reads and
-- writes beside the PUMA ones (account_wkq, supply_fath and supply_chi come from ExData_Function:
-- puma-schema.sh account_wkq supply_fath supply_chi). The card account journal has the columns of
-- account_card; coupons issued (wkq_list) and the columns of wkq_type its rules read.
create table if not exists vip_card_jns like account_card;
alter table vip_card_jns add column if not exists remark varchar(240) null;
alter table wkq_type add column if not exists sum_sell numeric(12,2) not null default 0, add column if not exists amount numeric(12,2) not null default 0,
	add column if not exists rule varchar(100) null, add column if not exists ver_date datetime null, add column if not exists state varchar(10) not null default '正常';
create table if not exists wkq_list (
	card_num varchar(30) not null primary key,
	organ varchar(16) null,
	book_id varchar(32) not null default '',
	card_id varchar(30) not null default '',
	card_face varchar(30) not null default '',
	card_type varchar(30) not null,
	card_money numeric(12,2) not null default 0,
	recdate datetime null, startdate datetime null, enddate datetime null, xfdate datetime null,
	state varchar(10) not null default '正常',
	reqid varchar(40) null,
	remark varchar(240) null,
	moditime timestamp not null default current_timestamp on update current_timestamp,
	key wkq_list_card_id (card_id)
);
-- Recharge rules (赠送/返利/积分/卡券 per amount, store and day) and member books.
create table if not exists supply_info (
	code varchar(20) not null primary key,
	name varchar(60) null,
	organ varchar(16) not null default '',
	type varchar(10) not null,
	sum_sell numeric(12,2) not null default 0,
	rate numeric(12,4) not null default 0,
	nature varchar(60) null,
	card_type varchar(30) null,
	sort int not null default 0,
	startdate datetime not null, enddate datetime not null,
	moditime timestamp not null default current_timestamp on update current_timestamp
);
create table if not exists vip_books (
	id varchar(32) not null primary key,
	main_card varchar(32) null,
	card_type varchar(10) null, card_stat varchar(10) null, vip_type varchar(10) null,
	state varchar(10) not null default '正常',
	integral_state varchar(2) null,
	moditime timestamp not null default current_timestamp on update current_timestamp
);
-- Cards issued at the till (UpdateOrAddCustomerInfo: the bill, its cards).
create table if not exists vip_issue_ifo (
	id varchar(20) not null primary key,
	busdate datetime not null,
	customer_id varchar(20) null, card_type varchar(10) null, agent_type varchar(20) null, vip_type varchar(10) null,
	integral_state varchar(2) null, organ varchar(16) null, type varchar(30) null, bill_type varchar(20) null,
	organ_code varchar(20) null, billid varchar(30) null, face_start varchar(30) null, face_end varchar(30) null,
	operator varchar(20) null, recdate datetime null,
	moditime timestamp not null default current_timestamp on update current_timestamp
);
create table if not exists vip_issue_dts (
	id varchar(20) not null,
	book_id varchar(32) not null, card_id varchar(32) not null, card_face varchar(30) not null,
	name varchar(30) null, sex varchar(2) null, mobile varchar(30) null, id_card varchar(30) null,
	card_type varchar(10) null, type varchar(20) null,
	kd varchar(40) not null primary key,
	moditime timestamp not null default current_timestamp on update current_timestamp,
	key vip_issue_dts_id (id)
);

-- The server's time, as the handhelds ask a store's Puma for it (select nowdate()).
create function if not exists nowdate() returns datetime return now();
