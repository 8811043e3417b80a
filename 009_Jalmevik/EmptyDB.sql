-- EmptyDB.dll, the template of a store's SQLite file for the Smart handhelds (data/<organ>.sdb):
-- the tables Puma's GenerateSmartData timer fills (the columns it writes) and Smart reads, and
-- sys_version 1.0. The build makes bin/EmptyDB.dll from it with sqlite3.
create table organ(branch_id text, code text primary key, name text, nature text, centerid text, state text);
create table depart(corpid text, organ text, code text primary key, name text, grade text, nature text, branch_id text);
create table provider(corpid text, code text primary key, name text, jyfs text, linkman text, fax text, phone text, handset text, address text, state text);
create table comm_sort(corpid text, code text primary key, name text, sale_tax numeric, remark text, jdl_dk numeric, jdl_sj numeric, jkv_hyj numeric, discount numeric, pivots text, dayout numeric);
create table commodity(corpid text, code text primary key, depart text, name text, sort text, spec text, unit text, package text, conversion numeric,
	costprice numeric, price numeric, memprice numeric, keepday numeric, nature text, provider text, style int, state text, spell text);
create table comm_barcode(corpid text, barcode text primary key, code text);
create table sh_tld(corpid text, plu text, code text primary key, zh text, pz text, cfwb text, taxno text, bzq numeric, tjq numeric, gdzl numeric, jjfs numeric, gjbz text, dzbz text, bqh text);
-- Smart reads the start of a special price as begindate.
create table pop_info(corpid text, billid text, vip_type text, organ text, depart text, code text, spec_price numeric, agio numeric, startdate text, starttime text,
	begindate text as (startdate), enddate text, endtime text, minamou_buy numeric, maxamou_buy numeric, amount numeric, low_agio numeric, sum_sell numeric, type text, bill_type text, kd text primary key, remark text, moditime text);
create table shop_stock(id text, organ text, depart text, code text, amount numeric, sum_cost numeric, provider text, jyfs text, kd text primary key);
create table provider_price(corpid text, id text, provider text, code text, costprice numeric, rate numeric, otherrate numeric, state text, kd text primary key, organ text default '');
create table specicost_info(organ text, billid text, provider text, contractid text, code text, spec_costprice numeric, startdate text, enddate text, kd text primary key);
create table batch_client(corpid text, code text primary key, name text, balance numeric, paytime text, balatime text, baladay numeric, keep_amou numeric, credit_amou numeric,
	credit numeric, address text, reg_money numeric, lience text, sendto text, corporation text, linkman text, postcode text, fax text, phone text, handset text, bp text,
	email text, bank text, account text, domain text, ratepaying text, taxnum text, manager text, ent_type text, ent_nature text, note text, saleto text, markets text,
	batches text, sales text, area1 text, area2 text, trucks text, cansend text, requirer text, remark text, operator text, recdate text, state text, depart text, thfs text,
	kpj text, send_tax numeric, ifadd_comm numeric, sort text, grade text, provider text, shop_code text, organ_code text, moditime text);
create table client_comm(id text primary key, client text, code text, spec_price numeric);
create table frame_info(organ text, depart text, code text, frame text, num_row numeric, num_column numeric, num_side numeric, info text, remark text, kd text primary key, tick text, organ_code text, moditime text);
create table order_fath(id text primary key, provider text, busdate text, depart text, ver_date text, recdate text);
create table order_chi(nd integer primary key, id text, code text, amount numeric, costprice numeric, price numeric);
create table accept_fath(id text primary key, provider text, billid text, orderid text, operator text, recdate text);
create table sellinfo(code text primary key, amount numeric);
create table zglogin(code text primary key, name text, password text);
create table operator_pur(type text, operator text, subapp_id text, sub_name text, funct text, state text, kd text primary key);
create table billdata_fath(id text primary key, provider text, contractid text, export text, import text, client text, busdate text, verifier text, ver_date text, bill_type text, organ_code text, appid text);
create table billdata_chi(id text, code text, amount numeric, costprice numeric);
-- Smart reads the wholesale clients and their prices under these names; it adds columns to
-- pf_batch_client (a table, kept by batch_client's trigger).
create table pf_batch_client(code text primary key, name text, manager text);
create trigger batch_client_pf after insert on batch_client begin
	insert or replace into pf_batch_client(code, name, manager) values(new.code, new.name, new.manager); end;
create view pf_client_comm as select * from client_comm;
create table sys_version(version text);
insert into sys_version(version) values('1.0');
