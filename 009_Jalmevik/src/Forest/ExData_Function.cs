/*
 * Builds two fixed lists of table names that vary only by an application type string. The
 * constructor fills DataList with lowercase names, adding a set of extra names for "PUMA".
 * DBTableList separately returns uppercase names with extra groups for "PUMA" or "MAXPOS". Neither
 * list is derived from the other, and neither method reads CorpID, so the two can be called in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.ServiceProcess;
using Microsoft.Win32;
namespace Jalmevik.Forest
{
    public partial class ExData_Function
    {
        /// <summary>
        /// Starts empty and is not set by either method here.
        /// </summary>
        public string CorpID = string.Empty;
        /// <summary>
        /// Starts as an empty list, and the constructor replaces it with a new list rather than
        /// adding to it, so any list obtained before construction finishes is not the one left in
        /// the field.
        /// </summary>
        public List<string> DataList = new List<string>();

        /// <summary>
        /// Builds the list in a local and assigns it at the end. Without an argument, as_type
        /// defaults to "PUMA", which gives 42 names; any other value gives 37.
        /// </summary>
        public ExData_Function(string as_type = "PUMA")
        {
            List<string> llst_str = new List<string>();

            llst_str.Add("d_datadel");
            llst_str.Add("posetup");
            llst_str.Add("poslist");
            llst_str.Add("system_config");
            llst_str.Add("pos_config");
            llst_str.Add("key_function");
            llst_str.Add("keymap");

            llst_str.Add("receiver");
            llst_str.Add("receiver_pur");
            llst_str.Add("sys_depart");
            llst_str.Add("sys_organ");
            llst_str.Add("sys_token");

            // The comparison is exact and case-sensitive, so "puma" or " PUMA" gets the shorter
            // 37-name list. DBTableList compares differently, using ToUpper.
            if (as_type == "PUMA")
            {
                llst_str.Add("sh_scale");
                llst_str.Add("sell_data");
                llst_str.Add("contract");
                llst_str.Add("contract_organ");
                llst_str.Add("campus_list");
            }


            // The names added after the optional block always follow it, so each name's position
            // in DataList depends on as_type; for "PUMA", "sh_tld" is at index 17, otherwise at
            // index 12.
            llst_str.Add("sh_tld");
            llst_str.Add("code_list");
            llst_str.Add("comm_sort");
            llst_str.Add("commodity");
            llst_str.Add("commodity_chi");
            llst_str.Add("commodity_size");
            llst_str.Add("comm_barcode");

            llst_str.Add("comm_uncode");
            llst_str.Add("shop_stock");
            llst_str.Add("pop_info");
            llst_str.Add("integral_info");
            llst_str.Add("getfree_info");
            llst_str.Add("runninginfo");
            llst_str.Add("salefq_info");
            llst_str.Add("seller");

            llst_str.Add("batch_client");
            llst_str.Add("client_comm");
            llst_str.Add("framecomm_info");

            llst_str.Add("vip_type");
            llst_str.Add("wkq_type");
            llst_str.Add("wkq_rule");
            llst_str.Add("vip_customers");
            llst_str.Add("vip_integral_set");
            llst_str.Add("vip_cards");
            llst_str.Add("vip_bags");
            DataList = llst_str;
        }

        /// <summary>
        /// Returns a new list on each call, so callers can change it freely. as_app is upper-cased
        /// before each comparison, so matching ignores case, but a null as_app throws on the first
        /// ToUpper call.
        /// </summary>
        public List<string> DBTableList(string as_app)
        {
            List<string> llst_tables = new List<string>();
            llst_tables.Add("SYSOBJECTS");
            llst_tables.Add("SYS_DEPART");
            llst_tables.Add("SYS_ORGAN");
            llst_tables.Add("CODE_LIST");
            llst_tables.Add("RUNNINGINFO");
            llst_tables.Add("COMM_SORT");
            llst_tables.Add("COMMODITY");

            llst_tables.Add("COMMODITY_CHI");
            llst_tables.Add("COMMODITY_SIZE");
            llst_tables.Add("COMMODITY_SPEC");
            llst_tables.Add("COMMODITY_SPELL");
            llst_tables.Add("COMM_BARCODE");
            llst_tables.Add("COMM_UNCODE");

            llst_tables.Add("DATACHANGE_FATH");
            llst_tables.Add("DATACHANGE_CHI");

            llst_tables.Add("SHOP_STOCK");
            llst_tables.Add("POP_INFO");
            llst_tables.Add("INTEGRAL_INFO");
            llst_tables.Add("GETFREE_INFO");
            llst_tables.Add("SALEFQ_INFO");
            llst_tables.Add("SH_TLD");

            llst_tables.Add("POSLIST");
            llst_tables.Add("POSETUP");
            llst_tables.Add("POS_CONFIG");
            llst_tables.Add("SELLER");
            llst_tables.Add("RECEIVER");
            llst_tables.Add("RECEIVER_PUR");
            llst_tables.Add("SYSTEM_CONFIG");
            llst_tables.Add("SYS_TOKEN");
            // Adds 18 names for "PUMA", giving 76 in total against 58 for an app matching neither
            // branch. "SYSTEM_CONFIG" is also added again inside this block.
            if (as_app.ToUpper() == "PUMA")
            {
                llst_tables.Add("KEY_FUNCTION");
                llst_tables.Add("DEPART");
                llst_tables.Add("SHOP");
                llst_tables.Add("SHOP_DEPART");
                llst_tables.Add("SH_SCALE");
                llst_tables.Add("U_POSLIST");
                // These names keep their mixed case, as does "vip_active" below, so the returned
                // list is not all uppercase and a case-sensitive match against upper-cased names
                // would miss them.
                llst_tables.Add("WebOrder_FATH");
                llst_tables.Add("WebOrder_CHI");
                llst_tables.Add("WebOrder_Proclog");

                llst_tables.Add("SYSTEM_CONFIG");
                llst_tables.Add("SYS_BACKUP");
                llst_tables.Add("SYS_LOGS");
                llst_tables.Add("XXYWL");
                llst_tables.Add("CONTRACT");
                llst_tables.Add("CONTRACT_ORGAN");
                llst_tables.Add("CAMPUS_LIST");
                llst_tables.Add("OPERATOR_PASS");
                llst_tables.Add("MS_UPDOWN");
            }
            llst_tables.Add("SELL_DATA");
            llst_tables.Add("U_RECEIVER");
            llst_tables.Add("BATCH_CLIENT");
            llst_tables.Add("CLIENT_COMM");
            llst_tables.Add("FRAMECOMM_INFO");
            llst_tables.Add("KEYMAP");
            llst_tables.Add("D_DATADEL");
            llst_tables.Add("REC_CLEA");
            
            llst_tables.Add("ACCOUNT_INTEGRAL");
            llst_tables.Add("ACCOUNT_INTEGRAL_COMM");
            llst_tables.Add("SELL_WASTE_DAY");
            llst_tables.Add("SELL_WASTE_DISC");
            llst_tables.Add("SELL_WASTE_DISC_BAK");
            llst_tables.Add("VIP_TYPE");
            llst_tables.Add("WKQ_TYPE");
            llst_tables.Add("WKQ_RULE");
            llst_tables.Add("VIP_CUSTOMERS");
            llst_tables.Add("VIP_INTEGRAL_SET");
            llst_tables.Add("VIP_CARDS");
            llst_tables.Add("VIP_BAGS");
            llst_tables.Add("VIP_BAGS_HIS");
            llst_tables.Add("ACCOUNT_CARD");
            llst_tables.Add("ACCOUNT_CARD_TMP");
            llst_tables.Add("ACCOUNT_COUP");
            llst_tables.Add("vip_active");
            llst_tables.Add("VIP_ORDERS");
            llst_tables.Add("SYS_LOCK");
            llst_tables.Add("VIP_HMCX");
            // "SYSTEM_CONFIG" is added once more, so every result holds it at least twice (three
            // times for "PUMA"). Callers that need distinct names must remove the repeats
            // themselves.
            llst_tables.Add("SYSTEM_CONFIG");
            // Both checks test the same upper-cased value, so at most one optional block can
            // apply. "MAXPOS" adds 20 names for 78 in total, and none of the "PUMA" names.
            if (as_app.ToUpper() == "MAXPOS")
            {
                llst_tables.Add("SALES");
                llst_tables.Add("SALES_BAK");
                llst_tables.Add("SALESITEMS");
                llst_tables.Add("SALESITEMS_BAK");
                llst_tables.Add("SELL_WASTE_BAK");

                llst_tables.Add("SALESTENDER");
                llst_tables.Add("SALESTENDER_BAK");
                llst_tables.Add("ACCOUNT_CARD_BAK");
                llst_tables.Add("ACCOUNT_CARD_TMP_BAK");
                llst_tables.Add("ACCOUNT_INTEGRAL_BAK");
                llst_tables.Add("ACCOUNT_INTEGRAL_COMM_BAK");
                llst_tables.Add("ACCOUNT_WKQ");
                llst_tables.Add("ACCOUNT_WKQ_BAK");
                llst_tables.Add("ACCOUNT_COUP_BAK");
                llst_tables.Add("WKQ_PROCESS");
                llst_tables.Add("OPERATOR_LOG");
                llst_tables.Add("SUPPLY_FATH");
                llst_tables.Add("SUPPLY_CHI");
                llst_tables.Add("DATACHANGE_FATH_BAK");
                llst_tables.Add("DATACHANGE_CHI_BAK");
            }
            // The order is fixed: the common groups come first, and the optional block for the
            // matched app is inserted at its place in the sequence.
            return llst_tables;
        }
    }
}
