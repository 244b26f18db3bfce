/*
 * Calls the central platform's HTTP API through RestSharp, and reads and replaces its setting
 * tables in the database. Connection options (address, app key, secret and post switch) are loaded
 * lazily through GetOptions and held in static fields shared by all callers. A typical call first
 * gets a token from /api/auth/access-token with the key and secret, then sends that token in the
 * Access-Token header. BillOperation posts a JSON body to /api/{name} and returns the response
 * code, while ExecuteTask runs /api/task for one or more task IDs on a thread-pool thread.
 * GetSettingData and SaveCentralSetting read and replace the setting tables.
 */
using System;
using System.Text;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using RestSharp;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using RegentLibDB;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;

namespace Torvoza.Central
{
    public class CentralAPI
    {
        /// <summary>
        /// Option cache in which "#Null#" marks a value not yet loaded. Nothing in this class
        /// resets these fields, so once a value other than the marker is loaded, it is reused for
        /// the life of the process.
        /// </summary>
        private static string BaseUrl = "#Null#";
        private static string AppKey = "#Null#";
        private static string AppSecret = "#Null#";
        private static string AllowPost = "#Null#";

        /// <summary>
        /// Delegate types that let ExecuteTask run the work through BeginInvoke.
        /// </summary>
        private delegate void ExecuteTaskDelegate(int taskID);

        private delegate void ExecuteTaskListDelegate(List<int> taskList);

        /// <summary>
        /// Returns the cached option for the four known names, compared case-insensitively, and
        /// loads it on first request. Any other name returns an empty string. If the loaded value
        /// is itself "#Null#", it is fetched again on every call.
        /// </summary>
        public static string GetOptions(string name)
        {
            string sValue = "";
            if (name.Equals("CentralApiAddress", StringComparison.OrdinalIgnoreCase))
            {
                if (BaseUrl == "#Null#")
                {
                    BaseUrl = Commons.GetOptionDataByName(name);
                }
                sValue = BaseUrl;
            }
            else if (name.Equals("CentralAppKey", StringComparison.OrdinalIgnoreCase))
            {
                if (AppKey == "#Null#")
                {
                    AppKey = Commons.GetOptionDataByName(name);
                }
                sValue = AppKey;
            }
            else if (name.Equals("CentralAppSecret", StringComparison.OrdinalIgnoreCase))
            {
                if (AppSecret == "#Null#")
                {
                    AppSecret = Commons.GetOptionDataByName(name);
                }
                sValue = AppSecret;
            }
            else if (name.Equals("CentralAllowPost", StringComparison.OrdinalIgnoreCase))
            {
                if (AllowPost == "#Null#")
                {
                    AllowPost = Commons.GetOptionDataByName(name);
                }
                sValue = AllowPost;
            }
            return sValue;

        }

        /// <summary>
        /// 单据操作
        /// </summary>
        /// <param name="APIName">API名称</param>
        /// <param name="reauestMethod">调用方法</param>
        /// <param name="param">调用参数</param>
        /// <param name="jasonObject"></param>
        /// <returns>返回状态码 code</returns>
        public static string BillOperation(string APIName, Method reauestMethod, Dictionary<string, string> param, ref JObject jasonObject)
        {
            return BillOperation(APIName, reauestMethod, param, null, ref jasonObject);
        }
        /// <summary>
        /// 单据操作
        /// </summary>
        /// <param name="APIName">API名称</param>
        /// <param name="reauestMethod">调用方法</param>
        /// <param name="param">调用参数</param>
        /// <param name="header">请求头参数</param>
        /// <param name="jasonObject"></param>
        /// <returns>返回状态码 code</returns>
        public static string BillOperation(string APIName, Method reauestMethod, Dictionary<string, string> param, Dictionary<string, string> header, ref JObject jasonObject)
        {
            try
            {
                string AppKey = GetOptions("CentralAppKey");
                string AppSecret = GetOptions("CentralAppSecret");
                string BaseUrl = GetOptions("CentralApiAddress");
                // A missing address returns an empty code without sending anything, whereas a
                // missing key or secret throws. The catch below wraps either throw with the API
                // name.
                if (BaseUrl == "#Null#" || string.IsNullOrEmpty(BaseUrl.Trim())) { return ""; }
                //验证
                if (AppKey == "#Null#" || string.IsNullOrEmpty(AppKey.Trim()))
                {
                    throw new Exception("[CentralAPI] 未设置 AppKey ");
                }

                if (AppKey == "#Null#" || string.IsNullOrEmpty(AppSecret.Trim()))
                {
                    throw new Exception("[CentralAPI] 未设置 AppSecret ");
                }

                //Api路径
                string Resource = String.Format("/api/{0}", APIName);
                //获取token
                string access_token = GetAccessToken();
                // A new token is requested on every call; an empty one means GetAccessToken has
                // already logged the failure.
                if (string.IsNullOrEmpty(access_token)) throw new Exception("无法获取中台Token");
                //接口请求客户端
                RestClient Client = new RestClient(BaseUrl);
                //接口请求实例
                RestRequest Request = new RestRequest(Resource, reauestMethod);
                //添加头
                Request.AddHeader("Access-Token", access_token);

                // Extra headers are added after Access-Token, and each is logged together with its
                // value.
                if (header != null && header.Count > 0)
                {
                    Log.Instance.SaveLog("开始调用中台API", "请求头");
                    foreach (var item in header)
                    {
                        Log.Instance.SaveLog("开始调用中台API", item.Key + ":" + item.Value);
                        Request.AddHeader(item.Key, item.Value);
                    }
                }

                // Every value is sent as a JSON string, escaped by JsonConvert. For example,
                // {"a":"1","b":"x"} is sent for a=1 and b=x.
                StringBuilder paras = new StringBuilder();
                int pi = 0;
                // A null param throws here and reaches the caller as the wrapped exception below.
                foreach (string key in param.Keys)
                {
                    if (pi > 0) paras.Append(",");
                    paras.AppendFormat("{0}:{1}", JsonConvert.ToString(key), JsonConvert.ToString(param[key].ToString()));
                    pi++;
                }
                string SendJson = "{" + paras.ToString() + "}";

                Log.Instance.SaveLog("开始调用中台API", "API_URL:" + BaseUrl + Resource);
                Log.Instance.SaveLog("开始调用中台API", "报文:" + SendJson);
                Request.AddParameter("application/json; charset=utf-8", SendJson, ParameterType.RequestBody);
                //发送请求
                IRestResponse result = Client.Execute(Request);
                Log.Instance.SaveLog("调用中台API完成", "调用结果:" + result.Content);
                // jasonObject keeps the whole parsed response for the caller, and the return value
                // is its "code" property as a string. A body that is not a JSON object fails here
                // and is rethrown wrapped.
                jasonObject = (JObject)JsonConvert.DeserializeObject(result.Content);
                return ConvertService.ConvertToString(jasonObject["code"]);
            }
            catch (Exception ex)
            {
                // Every failure, including the option checks above, reaches the caller as one
                // exception naming the API, with the cause as InnerException.
                throw new Exception(string.Format("调用中台API失败，[{0}].", APIName), ex);
            }
        }
        /// <summary>
        /// Asks the application center for the applications of the configured app key and returns
        /// them in a one-table DataSet, with every 默认 flag set to false.
        /// </summary>
        public static DataSet GetAppDefaultList(string method)
        {
            DataSet ds = new DataSet();
            DataTable dt = new DataTable();
            dt.Columns.Add("应用", typeof(string));
            dt.Columns.Add("AppKey", typeof(string));
            dt.Columns.Add("默认", typeof(bool));
            ds.Tables.Add(dt);
            // The key is escaped by JsonConvert.ToString, so the body is a valid one-property JSON
            // object.
            string param = "{\"appKey\":" + JsonConvert.ToString(GetOptions("CentralAppKey")) + "}";
            var client = new RestClient("http://appcenter.example:8000/admin/application/query/byAppKey");
            var request = new RestRequest(RestSharp.Method.POST);
            request.RequestFormat = RestSharp.DataFormat.Json;
            request.AddParameter("application/json; charset=utf-8", param, ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);
            JObject jasonObject = (JObject)JsonConvert.DeserializeObject(response.Content);
            Log.Instance.SaveLog("获台中台应用列表:", response.Content);
            // Rows are added only when code is "0" and message is "OK" in any letter case;
            // otherwise the table is returned empty.
            if (ConvertService.ConvertToString(jasonObject["code"]) == "0" && ConvertService.ConvertToString(jasonObject["message"]).ToUpper() == "OK")
            {
                Newtonsoft.Json.Linq.JToken jsonArray = jasonObject["applicationList"];
                foreach (Newtonsoft.Json.Linq.JToken jsa in jsonArray)
                {
                    // A single quote in the name is doubled for the DataTable filter expression.
                    if (dt.Select("应用='" + ConvertService.ConvertToString(jsa["appName"]).Replace("'", "''") + "'").Length == 0)
                    {
                        DataRow dr = dt.NewRow();
                        dr["应用"] = ConvertService.ConvertToString(jsa["appName"]);
                        // The name "appKey" finds the "AppKey" column because DataTable column
                        // lookup falls back to a case-insensitive match.
                        dr["appKey"] = ConvertService.ConvertToString(jsa["appKey"]);
                        dr["默认"] = false;
                        dt.Rows.Add(dr);
                    }
                }
            }
            return ds;
        }


        /// <summary>
        /// Runs the task on a thread-pool thread through the delegate's BeginInvoke and returns at
        /// once. The callback's EndInvoke logs any exception; the caller never sees it.
        /// </summary>
        public static void ExecuteTask(int taskID)
        {
            ExecuteTaskDelegate InvokeSub = new ExecuteTaskDelegate(ExecuteTaskAsync);
            // EndExecuteTask wraps the delegate's EndInvoke, so the thread-pool callback completes
            // the call and logs whatever it threw.
            InvokeSub.BeginInvoke(taskID, EndExecuteTask(InvokeSub.EndInvoke), null);
        }

        /// <summary>
        /// Errors from the request are only logged. The AppKey and AppSecret checks throw before
        /// the try block; ExecuteTask's callback logs those exceptions.
        /// </summary>
        private static void ExecuteTaskAsync(int taskID)
        {
            string AppKey = GetOptions("CentralAppKey");
            string AppSecret = GetOptions("CentralAppSecret");

            string BaseUrl = GetOptions("CentralApiAddress");
            string AllowPost = GetOptions("CentralAllowPost");

            // Checks run in this order: a non-positive task ID or a missing address returns
            // silently, a missing key or secret throws, and a missing CentralAllowPost is logged
            // before returning. Any non-blank CentralAllowPost value lets the task run.
            if (taskID <= 0) { return; }
            if (BaseUrl == "#Null#" || string.IsNullOrEmpty(BaseUrl.Trim())) { return; }
            //验证
            if (AppKey == "#Null#" || string.IsNullOrEmpty(AppKey.Trim()))
            {
                throw new Exception("[CentralAPI] 未设置 AppKey ");
            }

            if (AppKey == "#Null#" || string.IsNullOrEmpty(AppSecret.Trim()))
            {
                throw new Exception("[CentralAPI] 未设置 AppSecret ");
            }

            if (AllowPost == "#Null#" || string.IsNullOrEmpty(AllowPost.Trim()))
            {
                Log.Instance.SaveLog("调用中台API失败", "没有设置 [CentralAllowPost] 系统选项,不推送.");
                return;
            }
            try
            {
                Log.Instance.SaveLog("开始调用中台API", "任务ID:" + taskID.ToString());
                string access_token = GetAccessToken();
                // An empty token skips the task with no log entry here, because GetAccessToken has
                // already logged why.
                if (!string.IsNullOrEmpty(access_token))
                {
                    if (ExecTask(access_token, taskID))
                        Log.Instance.SaveLog("调用中台API完成", "任务ID:" + taskID.ToString());
                    else
                        Log.Instance.SaveLog("调用中台API失败", "任务ID:" + taskID.ToString());
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("调用中台API失败", String.Format("任务ID:{0},失败信息:{1}", taskID, ex.Message));
            }
        }

        /// <summary>
        /// Same fire-and-forget pattern as the single-ID overload, but all IDs share one background
        /// call and one token.
        /// </summary>
        public static void ExecuteTask(List<int> taskList)
        {
            ExecuteTaskListDelegate InvokeSub = new ExecuteTaskListDelegate(ExecuteTaskListAysnc);
            InvokeSub.BeginInvoke(taskList, EndExecuteTask(InvokeSub.EndInvoke), null);
        }

        /// <summary>
        /// The callback of the asynchronous calls: ends the call and logs the exception it threw.
        /// </summary>
        private static AsyncCallback EndExecuteTask(Action<IAsyncResult> endInvoke)
        {
            // Exceptions thrown inside the work, such as the key and secret checks, are raised
            // again by EndInvoke and end up here.
            return ar =>
            {
                try
                {
                    endInvoke(ar);
                }
                catch (Exception ex)
                {
                    Log.Instance.SaveLog("调用中台API失败", ex.Message);
                }
            };
        }

        /// <summary>
        /// One token is fetched and reused for the whole list. If it is empty, every task is
        /// skipped silently. A task the platform refuses is logged as failed and the list goes on;
        /// an exception stops the rest of the list, and the log reports that task's ID.
        /// </summary>
        private static void ExecuteTaskListAysnc(List<int> taskList)
        {
            string AppKey = GetOptions("CentralAppKey");
            string AppSecret = GetOptions("CentralAppSecret");

            string BaseUrl = GetOptions("CentralApiAddress");
            string AllowPost = GetOptions("CentralAllowPost");

            // Same option checks as ExecuteTaskAsync except the task ID test; each ID is instead
            // checked by ExecTask, which rejects 0.
            if (BaseUrl == "#Null#" || string.IsNullOrEmpty(BaseUrl.Trim())) { return; }
            //验证
            if (AppKey == "#Null#" || string.IsNullOrEmpty(AppKey.Trim()))
            {
                throw new Exception("[CentralAPI] 未设置 AppKey ");
            }

            if (AppKey == "#Null#" || string.IsNullOrEmpty(AppSecret.Trim()))
            {
                throw new Exception("[CentralAPI] 未设置 AppSecret ");
            }

            if (AllowPost == "#Null#" || string.IsNullOrEmpty(AllowPost.Trim()))
            {
                Log.Instance.SaveLog("调用中台API失败", "没有设置 [CentralAllowPost] 系统选项,不推送.");
                return;
            }
            // Holds the ID being sent so the catch block can name it; it stays 0 if the exception
            // comes before the first ID.
            int taskID = 0;
            try
            {
                string access_token = GetAccessToken();
                foreach (int id in taskList)
                {
                    taskID = id; 
                    Log.Instance.SaveLog("开始调用中台API", "任务ID:" + id.ToString());
                    if (!string.IsNullOrEmpty(access_token))
                    {
                        if (ExecTask(access_token, id))
                            Log.Instance.SaveLog("调用中台API完成", "任务ID:" + id.ToString());
                        else
                            Log.Instance.SaveLog("调用中台API失败", "任务ID:" + id.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("调用中台API失败", String.Format("任务ID:{0},失败信息:{1}", taskID, ex.Message));
            }
        }

        /// <summary>
        /// 获取访问中台Token
        /// </summary>
        /// <param name="baseUrl">中台域名</param>
        /// <param name="appKey">Appkey</param>
        /// <param name="appSecret">appSecret</param>
        /// <returns></returns>
        public static string GetAccessToken(string baseUrl, string appKey, string appSecret)
        {
            string access_token = string.Empty;
            try
            {
                //Api路径
                string Resource = "/api/auth/access-token";
                Log.Instance.SaveLog("调用地址:", baseUrl + Resource);
                //定义接口请求客户端
                RestClient client = new RestClient(baseUrl);
                //创建接口请求实例
                RestRequest request = new RestRequest(Resource, Method.GET);
                // Key and secret travel as query-string parameters of a GET request.
                request.AddQueryParameter("appKey", appKey);
                request.AddQueryParameter("appSecret", appSecret);

                //发送请求
                IRestResponse response = client.Execute(request);
                // ErrorMessage is set for transport-level failures; an HTTP error status that
                // comes with a body still goes on to the JSON check.
                if (!string.IsNullOrEmpty(response.ErrorMessage))
                {
                    Log.Instance.SaveLog("获取中台Token失败", "错误信息:" + response.ErrorMessage);
                    return "";
                }
                Log.Instance.SaveLog("获取GetAccessToken", "返回状态:" + response.StatusCode.ToString());
                JObject msg = (JObject)JsonConvert.DeserializeObject(response.Content);
                // The message is compared after upper-casing and trimming, so "ok " counts as OK.
                // A response without "message" throws here and lands in the catch.
                if (msg["message"].ToString().ToUpper().Trim() == "OK")
                {
                    access_token = msg["token"].ToString();
                }
                else
                {
                    Log.Instance.SaveLog("获取中台Token失败", "错误信息:" + response.Content);
                    return "";
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("获取中台Token失败", "错误信息:" + ex.ToString());
                return "";
            }
            return access_token;
        }

        /// <summary>
        /// Reads the four options and returns empty without sending any request when one of them is
        /// null or empty. CentralAllowPost is required here even though it is not sent.
        /// </summary>
        public static string GetAccessToken()
        {
            string access_token = string.Empty;

            string AppKey = GetOptions("CentralAppKey");
            string AppSecret = GetOptions("CentralAppSecret");

            string BaseUrl = GetOptions("CentralApiAddress");
            string AllowPost = GetOptions("CentralAllowPost");
            if (string.IsNullOrEmpty(BaseUrl)) return "";
            if (string.IsNullOrEmpty(AppKey)) return "";
            if (string.IsNullOrEmpty(AppSecret)) return "";
            if (string.IsNullOrEmpty(AllowPost)) return "";

            return GetAccessToken(BaseUrl, AppKey, AppSecret);
        }

        /// <summary>
        /// Posts one task ID to /api/task with the given token and returns true only when the
        /// response's "code" is "0". For example, task 42 sends {"taskId":42}. Errors are logged
        /// and give false, so callers see only the boolean.
        /// </summary>
        private static bool ExecTask(string access_token, int TaskID)
        {
            if (TaskID == 0)
            {
                return false;
            }
            bool sucess = false;
            try
            {
                //Api路径
                string body = string.Empty;
                // The address comes from the option cache rather than a parameter, so it is the
                // same one the token was fetched from.
                string BaseUrl = GetOptions("CentralApiAddress");
                string Resource = "/api/task";
                Log.Instance.SaveLog("调用地址:", BaseUrl + Resource);
                //定义接口请求客户端
                RestClient client = new RestClient(BaseUrl);

                body = "{\"taskId\":" + TaskID.ToString() + "}";
                //创建接口请求实例
                RestRequest request = new RestRequest(Resource, Method.POST);
                request.AddHeader("Access-Token", access_token);
                request.AddParameter("application/json; charset=utf-8", body, ParameterType.RequestBody);
                Log.Instance.SaveLog("调用body:", body);
                //发送请求
                IRestResponse response = client.Execute(request);

                Log.Instance.SaveLog("调用task API", "返回信息:" + response.Content);
                JObject result = (JObject)JsonConvert.DeserializeObject(response.Content);
                // A response without "code" throws on ToString and is caught below as a failure.
                if (result["code"].ToString() == "0")
                {
                    sucess = true;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("执行中台任务失败", "错误信息:" + ex.Message);
            }
            return sucess;
        }

        /// <summary>
        /// Loads all five setting tables in one batch and names them so that callers can index the
        /// tables by name. A failure is logged and thrown again.
        /// </summary>
        public static DataSet GetSettingData()
        {
            try
            {
                Database db = DatabaseService.NewDatabase();
                StringBuilder sql = new StringBuilder();
                using (DbConnection conn = db.CreateConnection())
                {
                    conn.Open();
                    sql.Clear();
                    sql.AppendLine("SELECT * FROM CentralActionSetting");
                    sql.AppendLine("SELECT * FROM CentralActionSettingEnable");
                    sql.AppendLine("SELECT * FROM CentralActionSettingCondition");
                    sql.AppendLine("SELECT * FROM CentralTargetAppSetting");
                    sql.AppendLine("SELECT * FROM CentralActionSettingConditionSet");
                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                    {
                        cmd.Connection = conn;
                        DataSet ds = db.ExecuteDataSet(cmd);
                        // ExecuteDataSet returns the result sets in batch order, so these names
                        // depend on the order of the SELECT statements above.
                        ds.Tables[0].TableName = "CentralActionSetting";
                        ds.Tables[1].TableName = "CentralActionSettingEnable";
                        ds.Tables[2].TableName = "CentralActionSettingCondition";
                        ds.Tables[3].TableName = "CentralTargetAppSetting";
                        ds.Tables[4].TableName = "CentralActionSettingConditionSet";
                        return ds;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("Torvoza.Central.CentralAPI.GetSettingData", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Replaces the contents of CentralActionSettingEnable and CentralActionSettingCondition
        /// with the rows of the same-named tables in the decompressed DataSet. The other setting
        /// tables are left untouched.
        /// </summary>
        public static void SaveCentralSetting(Byte[] bts)
        {
            DataSet ds = ZipService.DecompressBigData(bts);
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // Both staging tables are created on this connection before the transaction
                // starts, and the statements below read them by the names returned here.
                string strActionSettingEnableTemp = SqlBulk.DataTableToSqlTmpTable(db, conn, ds.Tables["CentralActionSettingEnable"]);
                string strActionSettingConditionTemp = SqlBulk.DataTableToSqlTmpTable(db, conn, ds.Tables["CentralActionSettingCondition"]);

                // The delete and insert for both tables share one transaction, so the old rows are
                // replaced only if both statements succeed and Commit is reached.
                DbTransaction trans = conn.BeginTransaction();
                //更新动作设置
                sql.Clear();
                // Every existing row is deleted before the copy, so rows absent from the uploaded
                // table are removed.
                sql.AppendLine("DELETE A FROM CentralActionSettingEnable A WHERE 1=1");
                sql.AppendLine("INSERT CentralActionSettingEnable([ModuleID], [CentralID], [Action], [TargetApp], [Enable])");
                sql.AppendLine("SELECT A.[ModuleID], A.[CentralID], A.[Action], A.[TargetApp], A.[Enable]");
                sql.AppendLine("FROM [" + strActionSettingEnableTemp + "] A");
                using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    
                    cmd.ExecuteNonQuery();
                }

                //更新条件设置
                sql.Clear();
                sql.AppendLine("DELETE A FROM CentralActionSettingCondition A WHERE 1=1");
                sql.AppendLine("INSERT CentralActionSettingCondition([ModuleID], [CentralID], [Action], [TargetApp], [GroupID], [FieldName], [Value])");
                sql.AppendLine("SELECT [ModuleID], [CentralID], [Action], [TargetApp], [GroupID], [FieldName], [Value]");
                sql.AppendLine("FROM [" + strActionSettingConditionTemp + "]");
                using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString()))
                {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;                    
                    cmd.ExecuteNonQuery();
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Public entry point for the internal CentralCommon class.
        /// </summary>
        public static DataSet ConvertDataSet(string strTableName, string type, System.Data.EnumerableRowCollection<DataRow> dtSelect, string userNo)
        {
            return CentralCommon.ConvertDataSet(strTableName, type, dtSelect, userNo);
        }
    }
}
