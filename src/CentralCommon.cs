/*
 * Turns a module's condition rows into a DataSet of condition tables: a main table with one row
 * per field and, for each field with several values, a child table listing those values.
 * ConvertDataSet builds the main table and groups the rows by FieldName. For each group it looks
 * up a display caption and a column name by module type, then ConvertConditionTable writes the
 * rows. Captions exist only for the customer, warehouse and supply types, and anything else gets
 * an empty caption. Child table names are derived from the main table name and the field key.
 */
using System.Data;
using System;
using System.Linq;

namespace Torvoza.Central
{
    class CentralCommon
    {
        /// <summary>
        /// The main table is named "__" plus the lower-cased table name plus "__", and its first
        /// row always carries the user number with ConditionType 0. For example, strTableName
        /// "Customer" with type "customer" and two rows for FieldName "Company" (values A and B)
        /// yields a row with ID "Company", caption 公司编号 and ConditionType 4. It also yields a child
        /// table "__customer__$company$" whose Company_ID column holds A and B.
        /// </summary>
        public static DataSet ConvertDataSet(string strTableName, string type, System.Data.EnumerableRowCollection<DataRow> dtSelect, string userNo)
        {
            DataSet ds = new DataSet();
            DataTable dt = new DataTable("__" + strTableName.ToLower() + "__");
            ds.Tables.Add(dt);
            dt.Columns.Add("ID", typeof(String));
            dt.Columns.Add("Caption", typeof(String));
            dt.Columns.Add("Data", typeof(String));
            dt.Columns.Add("ConditionType", typeof(Int32));
            DataRow newRow = dt.NewRow();
            dt.Rows.Add(newRow);
            newRow["ID"] = "userno";
            newRow["Data"] = userNo;
            newRow["ConditionType"] = "0"; //0条件必须维护类型 1必须等于 4必须包含在值中到另一张表内

            // A null or empty selection returns only the user-number row.
            if (dtSelect != null && dtSelect.Count() > 0)
            {
                // Grouping uses the field name exactly as stored, so names that differ only in
                // case form separate groups.
                var groupConditionData = dtSelect.GroupBy(a => a["FieldName"].ToString());
                foreach (var conditionData in groupConditionData)
                {
                    string strCaption = GetFieldCaption(type, conditionData.Key);
                    string fieldName = GetFieldName(type, conditionData.Key);
                    ConvertConditionTable(conditionData, strCaption, ds, dt, fieldName);
                }
            }

            return ds;
        }

        /// <summary>
        /// The type is compared case-sensitively here, while GetFieldCaption lowercases it, so type
        /// "Customer" gets a caption but keeps the original key as its column name.
        /// </summary>
        private static String GetFieldName(String type, String key)
        {
            switch (type)
            {
                case "customer":
                case "warehouse":
                case "supply":
                    return GetSpecialFieldName(key);
                default:
                    return key;
            }
        }
        /// <summary>
        /// Only "company", in any letter case, is renamed, to Company_ID; every other key passes
        /// through unchanged.
        /// </summary>
        private static String GetSpecialFieldName(String key)
        {
            switch (key.ToLower())
            {
                case "company":
                    return "Company_ID";
                default:
                    return key;
            }
        }

        /// <summary>
        /// Returns an empty caption for unknown types. Each per-type lookup lowercases the field
        /// name and returns an empty caption for unknown fields.
        /// </summary>
        public static string GetFieldCaption(string type, string filedName)
        {
            switch (type.ToLower())
            {
                case "customer":
                    return GetCustomerFieldCaption(filedName);
                case "warehouse":
                    return GetWarehouseFieldCaption(filedName);
                case "supply":
                    return GetSupplyFieldCaption(filedName);
                default:
                    return string.Empty;
            }
        }

        public static string GetSupplyFieldCaption(string fieldName)
        {
            string sCaption = "";
            fieldName = fieldName.ToLower();
            switch (fieldName)
            {
                case "supply_no":
                    sCaption = "供应商编号";
                    break;
                case "supply_abv":
                    sCaption = "供应商简称";
                    break;
                // Both spellings of the company field share one caption.
                case "company_id":
                    sCaption = "公司编号";
                    break;
                case "company":
                    sCaption = "公司编号";
                    break;
                case "region":
                    sCaption = "区域";
                    break;
                case "province":
                    sCaption = "省份";
                    break;
                case "city":
                    sCaption = "城市";
                    break;
                case "group":
                    sCaption = "组";
                    break;
                case "supplysort":
                    sCaption = "类别";
                    break;
                case "xingzhi":
                    sCaption = "性质";
                    break;
                case "balancemode":
                    sCaption = "结算方式";
                    break;
                default:
                    break;
            }
            return sCaption;
        }

        public static string GetWarehouseFieldCaption(string fieldName)
        {
            string sCaption = "";
            fieldName = fieldName.ToLower();
            switch (fieldName)
            {
                case "warehouse_no":
                    sCaption = "仓库编号";
                    break;
                case "company_id":
                    sCaption = "公司编号";
                    break;
                case "company":
                    sCaption = "公司编号";
                    break;
                case "region":
                    sCaption = "区域";
                    break;
                case "waregroup":
                    sCaption = "仓库组";
                    break;
                default:
                    break;
            }
            return sCaption;
        }

        public static string GetCustomerFieldCaption(string fieldName)
        {
            string sCaption = "";
            fieldName = fieldName.ToLower();
            switch (fieldName)
            {
                case "region":
                    sCaption = "区域";
                    break;
                case "group":
                    sCaption = "组";
                    break;
                case "mathod":
                    sCaption = "经营方式";
                    break;
                case "city":
                    sCaption = "城市";
                    break;
                case "fictitiousperson":
                    sCaption = "法人";
                    break;
                case "sort":
                    sCaption = "类别";
                    break;
                case "company_id":
                    sCaption = "公司编号";
                    break;
                case "company":
                    sCaption = "公司编号";
                    break;
                case "repoffice_id":
                    sCaption = "办事处";
                    break;
                case "vipusegroup":
                    sCaption = "会员使用组";
                    break;
                case "customer_id":
                    sCaption = "渠道编号";
                    break;
                case "abbrev":
                    sCaption = "渠道简称";
                    break;
                case "country":
                    sCaption = "国家";
                    break;
                case "dealinpattern":
                    sCaption = "经营模式";
                    break;
                case "level":
                    sCaption = "等级";
                    break;
                case "propertylevel":
                    sCaption = "道具级别";
                    break;
                case "province":
                    sCaption = "省份";
                    break;
                case "saleman":
                    sCaption = "业务员";
                    break;
                case "shutout":
                    sCaption = "是否停用";
                    break;
                default:
                    break;
            }
            return sCaption;
        }

        /// <summary>
        /// Adds one main-table row for the group. A single value is stored directly with
        /// ConditionType 1. Several values set ConditionType 4, leave Data empty and go into a new
        /// one-column child table.
        /// </summary>
        private static void ConvertConditionTable(IGrouping<string, DataRow> conditionData, string strCaption, DataSet ds, DataTable dt, string fieldName)
        {
            // The child column is named after the mapped field name and falls back to the group
            // key when that name is blank.
            string strTempFieldName = string.IsNullOrWhiteSpace(fieldName) ? conditionData.Key : fieldName;
            DataRow newRow = dt.NewRow();
            dt.Rows.Add(newRow);
            if (conditionData.Count() == 1)
            {
                newRow["ID"] = conditionData.Key;
                newRow["Caption"] = strCaption;
                // A value that trims to "[空]" is stored as " [空]" with a leading space; any other
                // value is stored as it is.
                newRow["Data"] = conditionData.FirstOrDefault()["Value"].ToString().Trim() == "[空]" ? " [空]" : conditionData.FirstOrDefault()["Value"];
                newRow["ConditionType"] = 1; //0条件必须维护类型 1必须等于 4必须包含在值中到另一张表内
            }
            else
            {
                //表名后拼$,分割类别,fieldKey的大小写转换为全部小写存储表名
                newRow["ID"] = conditionData.Key;
                newRow["Caption"] = strCaption;
                newRow["Data"] = "";
                newRow["ConditionType"] = 4;//0条件必须维护类型 1 必须等于 4 必须包含在值中到另一张表内
                // The child table name appends "$", the lower-cased key and "$" to the main table
                // name. ds.Tables.Add throws if two groups produce the same name, as keys
                // differing only in case would.
                DataTable dtGroup_Temp = new DataTable(dt.TableName + "$" + conditionData.Key.ToLower() + "$");
                ds.Tables.Add(dtGroup_Temp);
                dtGroup_Temp.Columns.Add(strTempFieldName, typeof(string));
                foreach (DataRow row_Temp in conditionData)
                {
                    
                    DataRow newRow_Temp = dtGroup_Temp.NewRow();
                    dtGroup_Temp.Rows.Add(newRow_Temp);
                    // Same leading-space rewrite as in the single-value case, applied to every
                    // value in the child table.
                    newRow_Temp[strTempFieldName] = row_Temp["Value"].ToString().Trim() == "[空]" ? " [空]" : row_Temp["Value"];
                }
            }
        }
    }
}
