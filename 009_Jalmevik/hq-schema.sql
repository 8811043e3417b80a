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
-- Card replacements (the provider's ReplaceCard, ServiceInvoke ReplaceVipCard): the bill and, per
-- card, the old card with its balance and points and the new card.
create table if not exists replacecard_fath (
	id varchar(20) not null primary key,
	busdate datetime not null,
	organ varchar(16) null, acc_replace varchar(3) not null default 'YES', integral_replace varchar(3) not null default 'YES',
	operator varchar(20) null, recdate datetime null, organ_code varchar(20) null, bill_type varchar(20) null,
	moditime timestamp not null default current_timestamp on update current_timestamp
);
create table if not exists replacecard_chi (
	id varchar(20) not null,
	book_id varchar(32) not null, card_id varchar(30) not null, card_face varchar(30) not null,
	money numeric(12,2) not null default 0, integral_all numeric(12,2) null,
	face_new varchar(30) not null, book_new varchar(32) null, card_new varchar(30) null,
	moditime timestamp not null default current_timestamp on update current_timestamp,
	primary key (id, card_id)
);

-- The card server's postings (the provider calls them in T-SQL form, "execute db.proc 'a','b'",
-- which the data layer's ExecuteProc calls as "call db.proc('a','b')").
drop procedure if exists up_supply_verify;
drop procedure if exists up_replacecard_verify;
delimiter ;;
-- A recharge bill (supply_fath/supply_chi, written by OnlineSupply) posted onto its cards: each
-- line's money into the purse 00 (现金), money_pre into 01 (预收), tick_pre into 05 (返利), one
-- vip_card_jns row per card and purse (billid = the bill), the cards' balance (00 and 01) and
-- points raised, the bill marked verified. A bill is posted once.
create procedure up_supply_verify(in as_corpid varchar(16), in as_id varchar(16), in as_operator varchar(30))
begin
	declare exit handler for sqlexception begin rollback; drop temporary table if exists supply_post; resignal; end;
	if not exists(select 1 from supply_fath where id=as_id and ver_date is null) then
		signal sqlstate '45000' set message_text='续款单不存在或已审核!';
	end if;
	start transaction;
	create temporary table supply_post as
		select vip_cards.book_id, vip_cards.card_id, vip_cards.card_face, purse.nature, purse.nature_name,
			sum(case purse.nature when '00' then supply_chi.money when '01' then supply_chi.money_pre else supply_chi.tick_pre end) as money
		from supply_chi join vip_cards on vip_cards.card_id=supply_chi.card_id
			join (select '00' as nature, '现金' as nature_name union all select '01', '预收' union all select '05', '返利') purse
		where supply_chi.id=as_id
		group by vip_cards.book_id, vip_cards.card_id, vip_cards.card_face, purse.nature, purse.nature_name
		having money<>0;
	insert into vip_bags(book_id,nature,nature_name,unit,state,card_money,acceptid)
		select distinct p.book_id, p.nature, p.nature_name, '元', '正常', 0, '' from supply_post p
		where not exists(select 1 from vip_bags where vip_bags.book_id=p.book_id and vip_bags.nature=p.nature and vip_bags.acceptid='');
	update vip_bags join (select book_id, nature, sum(money) as money from supply_post group by book_id, nature) p
			on p.book_id=vip_bags.book_id and p.nature=vip_bags.nature and vip_bags.acceptid=''
		set vip_bags.card_money=vip_bags.card_money+p.money;
	insert into vip_card_jns(busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,orderid,balance,kd)
		select now(), p.book_id, p.card_id, p.card_face, as_id, '续款', p.nature, '', p.money, p.money, 1, supply_fath.organ, supply_fath.orderid, vip_bags.card_money, uuid()
		from supply_post p join supply_fath on supply_fath.id=as_id
			join vip_bags on vip_bags.book_id=p.book_id and vip_bags.nature=p.nature and vip_bags.acceptid='';
	update vip_cards join (select card_id, sum(money) as money from supply_post where nature in ('00','01') group by card_id) p on p.card_id=vip_cards.card_id
		set vip_cards.card_money=vip_cards.card_money+p.money;
	update vip_cards join (select card_id, sum(integral) as integral from supply_chi where id=as_id group by card_id) c on c.card_id=vip_cards.card_id
		set vip_cards.integral_all=ifnull(vip_cards.integral_all,0)+c.integral;
	update supply_fath set money=(select ifnull(sum(money),0) from supply_chi where id=as_id), money_pre=(select ifnull(sum(money_pre),0) from supply_chi where id=as_id),
		verifier=as_operator, ver_date=now() where id=as_id;
	drop temporary table supply_post;
	commit;
end;;
-- A card replacement bill posted: with acc_replace the old card's purses move into the new card's
-- book (a vip_card_jns row on each card per purse), with integral_replace its points; the new
-- card takes the old one's member and is in use, the old one is 禁用.
create procedure up_replacecard_verify(in as_corpid varchar(16), in as_id varchar(20), in as_operator varchar(30))
begin
	declare exit handler for sqlexception begin rollback; resignal; end;
	start transaction;
	insert into vip_bags(book_id,nature,nature_name,unit,state,card_money,acceptid,startdate,losedate)
		select c.book_new, b.nature, b.nature_name, b.unit, '正常', 0, b.acceptid, b.startdate, b.losedate
		from replacecard_fath f join replacecard_chi c on c.id=f.id join vip_bags b on b.book_id=c.book_id
		where f.id=as_id and f.acc_replace='YES' and c.book_new<>c.book_id
			and not exists(select 1 from vip_bags n where n.book_id=c.book_new and n.nature=b.nature and n.acceptid=b.acceptid);
	insert into vip_card_jns(busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,orderid,balance,kd)
		select now(), c.book_id, c.card_id, c.card_face, as_id, '换卡', b.nature, b.acceptid, 0, b.card_money, -1, f.organ, as_id, 0, uuid()
		from replacecard_fath f join replacecard_chi c on c.id=f.id join vip_bags b on b.book_id=c.book_id
		where f.id=as_id and f.acc_replace='YES' and c.book_new<>c.book_id and b.card_money<>0
		union all
		select now(), c.book_new, c.card_new, c.face_new, as_id, '换卡', b.nature, b.acceptid, 0, b.card_money, 1, f.organ, as_id, n.card_money+b.card_money, uuid()
		from replacecard_fath f join replacecard_chi c on c.id=f.id join vip_bags b on b.book_id=c.book_id
			join vip_bags n on n.book_id=c.book_new and n.nature=b.nature and n.acceptid=b.acceptid
		where f.id=as_id and f.acc_replace='YES' and c.book_new<>c.book_id and b.card_money<>0;
	update vip_bags n join replacecard_chi c on c.book_new=n.book_id join replacecard_fath f on f.id=c.id
			join vip_bags b on b.book_id=c.book_id and b.nature=n.nature and b.acceptid=n.acceptid
		set n.card_money=n.card_money+b.card_money
		where f.id=as_id and f.acc_replace='YES' and c.book_new<>c.book_id;
	update vip_bags b join replacecard_chi c on c.book_id=b.book_id join replacecard_fath f on f.id=c.id
		set b.card_money=0
		where f.id=as_id and f.acc_replace='YES' and c.book_new<>c.book_id;
	update vip_cards n join replacecard_chi c on c.card_new=n.card_id join replacecard_fath f on f.id=c.id join vip_cards o on o.card_id=c.card_id
		set n.card_money=n.card_money+(case when f.acc_replace='YES' then o.card_money else 0 end),
			n.integral_all=ifnull(n.integral_all,0)+(case when f.integral_replace='YES' then ifnull(o.integral_all,0) else 0 end),
			n.customer_id=o.customer_id, n.state='正常'
		where f.id=as_id;
	update vip_cards o join replacecard_chi c on c.card_id=o.card_id join replacecard_fath f on f.id=c.id
		set o.card_money=(case when f.acc_replace='YES' then 0 else o.card_money end),
			o.integral_all=(case when f.integral_replace='YES' then 0 else o.integral_all end), o.state='禁用', o.stopdate=now()
		where f.id=as_id;
	commit;
end;;
delimiter ;

-- The server's time, as the handhelds ask a store's Puma for it (select nowdate()).
create function if not exists nowdate() returns datetime return now();
