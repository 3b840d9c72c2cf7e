/*
 * Runs admin maintenance jobs chosen by the "action" request value: database upgrade, SQL script
 * and license import, file cleanup, OTA package install, search index rebuild, score repair,
 * problem-feature sync and exam-analysis upload. Page_Load refuses any non-empty action from a
 * user without role 0 with HTTP 403, then runs exactly one branch, and exceptions end up in the
 * response and the log. The upload path merges each student's best attempt from answersheet,
 * answersheet_history and answersheet_delete, rebuilds per-problem scores from stored XML or
 * compressed files, and posts them in batches to SyncDataServerUrl. It then records the upload in
 * PaperAnalyseUploadRecord so later listings can leave that paper out. Load_EXAMDATA_STUDENTS and
 * GetPAPER_DELETE keep results in HttpRuntime.Cache, so GetPaperStudentList clears the student
 * entry before GetTestResults reads it.
 */
using System;
using Nature.Model;
using Nature.Model.Test;
using Nature.DAL;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using Nature.BLL;
using Nature.DAL.Util;
using System.Collections.Generic;
using Nature.Common;
using Nature.Common.Json;
using System.Data.Common;
using NatureLogger = Nature.Common.Logger;
using LEVEL = Nature.Common.Logger.LEVEL;

public partial class plugin_update : System.Web.UI.Page
{
    /// <summary>
    /// Dispatches on "action". Most names are compared case-sensitively, but HandleOldCourse,
    /// OTAUpdate, RebuildIndexes, SaveFeatures and HandleResults are compared with
    /// CurrentCultureIgnoreCase, so "otaupdate" works while "UPDATE" falls through to the command
    /// list. Every branch writes its own output to the response, and none of them sets a content
    /// type.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            string action = Request["action"];
            // A missing or empty action skips the role check and reaches the final else, which
            // only prints the link menu. Every real command needs the current user's role list to
            // contain 0, or the request ends with 403 and no body.
            if (!string.IsNullOrEmpty(action) && !USERROLEManager.GetRoles(LoginChecker.GetUserID()).Contains(0))
            {
                NatureLogger.Log(LEVEL.ERROR, "update.aspx", "非法请求，非管理员！");
                Response.StatusCode = 403;
                return;
            }
            if ("UpdateUserinfo".Equals(action))
            {
                // Runs this single DBUpdater step on every request, whatever database version is
                // currently stored.
                DBUpdater.Update_1_9_19_EncryptUSERINFO();
                Response.Write("处理完毕！");
            }
            else if ("HandleBanks".Equals(action))
            {
                // Despite the action name, this renumbers revision values in the NatureBanks
                // course_list table and writes nothing to the response.
                OutputCourseList();
            }
            //处理老课程版本升级关系。
            else if ("HandleOldCourse".Equals(action, StringComparison.CurrentCultureIgnoreCase))
            {
                HandleOldCourse();
            }
            //上传考试记录信息
            else if ("UploadExamData".Equals(action))
            {
                UploadExamData();
            }
            else if ("OTAUpdate".Equals(action, StringComparison.CurrentCultureIgnoreCase))
            {
                OTAUpdate();
            }
            else if ("FixTestResults".Equals(action))
            {
                FixTestResults();
            }
            else if ("update".Equals(action))
            {
                // Keeps the ServerPath config value equal to the physical site root, so the stored
                // value follows the site if it is moved to another folder.
                string server_path = ConfigService.GetConfig("ServerPath");
                string cur_path = Server.MapPath("~");
                if (!cur_path.Equals(server_path))
                {
                    ConfigService.SaveConfig("ServerPath", cur_path);
                }
                // When the code's database version starts with "2", the stored DBVersion is set to
                // "2.0.13" before UpgradeDatabase runs. It is then overwritten with
                // CODE_DB_VERSION once the upgrade returns.
                if (DBUpdater.CODE_DB_VERSION.StartsWith("2"))
                {
                    ConfigManager.SaveConfig(ConfigService.DBVersion, "2.0.13");
                    
                }
                string sn = Nature.BLL.BLLUtil.GetServerSN();
                // The steps run in a fixed order: schema upgrade, version save, loose .sql
                // scripts, obsolete-file removal, and license import. If one step throws, the
                // later steps are skipped and the outer catch reports the error.
                DBUpdater.UpgradeDatabase();
                //升级数据库版本
                ConfigManager.SaveConfig(ConfigService.DBVersion, DBUpdater.CODE_DB_VERSION);
                RunSQL();
                ClearFiles();
                Response.Write("数据库升级完毕，升级到 " + DBUpdater.CODE_DB_VERSION);

                // Runs after the completion message has already been written, so any license
                // import lines appear after it in the page.
                HandleLicense();
            }
            else if ("update20".Equals(action))
            {
                IDBHelper db = DBUtil.GetInstance();
                // Three course and problem-hash conversion steps run in sequence; 0 is the only
                // argument passed to the hash step.
                DBUpdater.Upgrade_Course_V20();
                DBUpdater.Update_ProblemHash_V20(0);
                DBUpdater.UpgradeProblemGroup_Hash_V20();
                Response.Write("题库处理完毕！");
            }
            else if ("RebuildIndexes".Equals(action, StringComparison.CurrentCultureIgnoreCase))
            {
                // RebuildIndexes reads the optional "rebuild" and "courseID" values from the
                // request itself.
                RebuildIndexes();
            }
            else if ("upload".Equals(action))   //上传答卷的分析数据
            {
                // Convert.ToInt32 turns a missing paperID into 0. The upload uses the paper's own
                // stored SN, not a value from the request.
                int paperid = Convert.ToInt32(Request["paperID"]);
                PAPER paper = PaperManager.GetPaper(paperid);
                if (paper != null)
                {
                    UploadPaperAnalyseDataToBankServer(paper.PaperID, paper.SN);   
                }
            }
            else if ("reupload".Equals(action))
            {
            }
            else if ("refreshfeatures".Equals(action))//刷新所有特征值
            {

                // Pulls feature values from the sync server for every qualifying system course,
                // one HTTP call per course.
                RefreshAllFeatures();
            }
            else if ("SaveFeatures".Equals(action, StringComparison.CurrentCultureIgnoreCase))
            {
                // The counterpart of refreshfeatures: the feature data arrives in the request body
                // instead of being fetched.
                SaveFeatures();
            }
            else if ("GetPaperList".Equals(action))
            {
                GetPaperList();
            }
            else if ("GetPaperStudentList".Equals(action))
            {
                int paperid = Convert.ToInt32(Request["paperid"]);
                // Writes JSON with one summary object per student who has an attempt on the paper.
                GetPaperStudentList(paperid);
            }
            else if ("GetTestResults".Equals(action))
            {
                int paperid = Convert.ToInt32(Request["paperid"]);
                // Calling ToString on a missing studentname throws NullReferenceException, which
                // the outer catch reports.
                string userName = Request["studentname"].ToString();
                GetTestResults(paperid, userName);
            }
            else if ("FinishPaperUpload".Equals(action))
            {
                int paperid = Convert.ToInt32(Request["paperid"]);
                string papersn = Request["papersn"];
                int studentcount = Convert.ToInt32(Request["studentcount"]);
                int problemcount = Convert.ToInt32(Request["problemcount"]);
                // Replaces this paper's upload record using counts supplied by the caller, without
                // checking them against local data.
                FinishPaperUpload(paperid, papersn, studentcount, problemcount);
            }
            else if ("HandleResults".Equals(action, StringComparison.CurrentCultureIgnoreCase))
            {
                // Repairs TestResults score columns from the stored answer XML, in repeated
                // batches.
                Update_2_0_15_TestResults();
                
            }
            else
            {
                // The menu links only four of the available actions.
                Response.Write("Command List：<br>");
                Response.Write("<a href='/plugin/update.aspx?action=update'>update升级数据库脚本</a><br>");
                Response.Write("<a href='/plugin/update.aspx?action=update20'>update20课程数据处理</a><br>");
                Response.Write("<a href='/plugin/update.aspx?action=RebuildIndexes&rebuild=true'>rebuildindexes重建题库索引</a><br>");
                Response.Write("<a href='/plugin/update.aspx?action=HandleOldCourse'>HandleOldCourse处理课程版本</a><br>");
            }
        }
        catch (Exception ex)
        {
            // Failures are written to the page with their stack trace and logged. The HTTP status
            // is left unchanged.
            Response.Write(ex.Message + "<br>" + ex.StackTrace);
            NatureLogger.Log(LEVEL.ERROR, "update.aspx", ex.Message + ex.StackTrace);
        }

    }

    /// <summary>
    /// 复制文件从OTA包到WEB运行目录
    /// </summary>
    /// <param name="path"></param>
    private string CopyFiles(string basepath, string targetpath, string path)
    {
        // Copies every file under path into targetpath, keeping each file's location relative to
        // basepath. basepath stays fixed through the recursion while path walks down, and
        // subfolders are copied before the files of the current folder. The return value is an
        // HTML log with one line per folder and per file.
        string result = "";
        string[] directories = Directory.GetDirectories(path);
        string[] files = Directory.GetFiles(path);
        foreach (string di in directories)
        {
            result += "目录" + di + "<br>";
            // Recursion carries the same basepath and targetpath, so nested files keep their full
            // relative path below the target.
            result += CopyFiles(basepath,targetpath,di);
        }

        foreach (string fi in files)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(fi);
                // Relative folder is computed from basepath. Example: basepath C:\x\ota and file
                // C:\x\ota\bin\a.dll give directory C:\x\ota\bin; the text after basepath is \bin,
                // trimmed to "bin". A file directly under basepath gives an empty subDir and lands
                // in targetpath itself.
                string subDir = fileInfo.Directory.ToString().Substring(fileInfo.Directory.ToString().IndexOf(basepath) + basepath.Length).TrimStart('\\', '/');
                string targetFile = Path.Combine(Path.Combine(targetpath,subDir), fileInfo.Name);
                // CreateDirectory builds any missing parent folders and does nothing if the folder
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                NatureLogger.Log(LEVEL.ERROR, "调试", "targetFile:" + targetFile);
                // Overwrite is true, so files that already exist in the running site are replaced
                // in place.
                fileInfo.CopyTo(targetFile, true);
                result += "复制文件" + targetFile + "<br>";
            }
            catch (Exception ex)
            {
                // A failed file is logged in the result and the loop goes on, so an install can
                // end with only some files copied.
                result += "复制文件失败！" + ex.Message + ",File:" + fi + "<br>";
            }
        }
        return result;
    }


    //升级版代码授权
    private string GetAdminVerifyCode()
    {
        // The daily code that OTAUpdate compares with the "code" parameter. The Random seed is
        // year + month + day, so every call on the same day yields the same six characters. Each
        // Next(61) value is 0..60. Values 52..60 become the digits "0".."8". Values 0..25 become
        // 'A'..'Z', and 26..51 become characters 91..116, running from '[' to 't'. For example 3
        // gives "D", 55 gives "3" and 30 gives "_".
        DateTime dt = DateTime.Now;
        Random r = new Random(dt.Year + dt.Month + dt.Day);
        string result = "";
        for (int i = 0; i < 6; i++)
        {

            int ri = r.Next(61);
            if (ri >= 52)
            {
                result += Convert.ToString(ri - 52);
            }
            else
            {
                result += (char)(ri + 65);
            }
        }
        return result;
    }
    private void OTAUpdate()
    {
        // Clears anything already buffered, so on success the response body holds only the JSON
        // result.
        Response.Clear();
        string code = Request["code"];
        #region 验证
        int userid = LoginChecker.GetUserID();
        // Repeats the role-0 check from Page_Load, so this method also refuses non-admins if it is
        // ever called from another path.
        List<int> roles = USERROLEManager.GetRoles(userid);
        if (!roles.Contains(0))
        {
            NatureLogger.Log(LEVEL.ERROR, "update.aspx>otaupdate", "非法请求，非管理员！");
            Response.StatusCode = 403;
            return;
        }
        string verifyCode = GetAdminVerifyCode();
        // The code must equal today's value exactly; the comparison is case-sensitive and uses the
        // server's local date.
        if (!verifyCode.Equals(code))
        {
            NatureLogger.Log(LEVEL.ERROR, "update.aspx>otaupdate", "校验码不一致，非法请求！");
            Response.StatusCode = 403;
            return;
        }
        #endregion
        //尝试解压OTA文件到临时文件夹。
        int filecount = Request.Files.Count;
        // Without an uploaded file the method returns and the response stays empty.
        if (filecount == 0) return;
        //如果存在文件；检查文件是否OTA文件，.zip文件
        //创建路径
        HttpPostedFile file = Request.Files[0];
        //限制上传的文件格式是压缩包
        if (!IsValidateFile_ZIP(file))
        {
            return;
        }
        int filelen = file.ContentLength;
        string FileFullPath = string.Empty;
        // An empty upload or an empty file name writes nothing and leaves nothing on disk.
        if (filelen > 0 && !string.IsNullOrEmpty(file.FileName))
        {
            string serverpath = HttpContext.Current.Server.MapPath("~/plugin/OTAUpdate");
            if (!Directory.Exists(serverpath))
            {
                Directory.CreateDirectory(serverpath);
            }
            // The saved name carries a timestamp to the second. If a file with the same name
            // already exists from an upload in the same second, it is renamed with a ".1" suffix
            // before the new file is saved.
            string filename = "ota_" + DateTime.Now.ToString("yyyyMMddHHmmss.zip");
            FileFullPath = Path.Combine(serverpath, filename);
            if (File.Exists(FileFullPath))
            {
                File.Move(FileFullPath, FileFullPath + ".1");
            }
            file.SaveAs(FileFullPath);
            //解压到目录
            
            FileInfo zFileInfo = new FileInfo(FileFullPath);
            // Extraction folder is the zip's name without its extension, next to the zip. For
            // example, ota_X.zip extracts into the folder ota_X.
            string path = Path.Combine(zFileInfo.Directory.FullName, zFileInfo.Name.Substring(0, zFileInfo.Name.LastIndexOf('.')));
            ZipClass zc = new ZipClass();
            zc.UnZip(FileFullPath, path);
            
            string targetpath = Server.MapPath("~/");
            // Both basepath and the start path are the extraction folder, so the package's folder
            // layout is mirrored onto the site root.
            string result = CopyFiles(path, targetpath, path);
            JsonObject jsonResult = new JsonObject();
            jsonResult.setAttribute("success", true);
            jsonResult.setAttribute("msg", result);
            Response.Write(jsonResult.ToString());
        }
        
       
    }

    private bool IsValidateFile_ZIP(HttpPostedFile file)
    {
        string[] fileType = "rar,zip".Split(',');
        List<string> typeList = new List<string>(fileType);
        // Takes the text after the last '.' in lowercase and accepts only "rar" or "zip". For
        // example, Pack.ZIP is accepted and pack.7z is refused.
        string strExtentionName = file.FileName.Substring(file.FileName.LastIndexOf('.') + 1).ToLower();
        if (typeList.Contains(strExtentionName)  )
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// 清理文件
    /// </summary>
    private void ClearFiles()
    {
        // Deletes a fixed list of site-relative files during the database upgrade.
        string plugin_name = ConfigManager.GetConfig("PluginName");
        List<string> deleted_files = new List<string>();
        deleted_files.Add("Images/login/studentThem.jpg");
        deleted_files.Add("Images/letters/牙合.cdr");
        deleted_files.Add("Txt2DB/Url/UploadFiles.ashx");
        deleted_files.Add("Txt2DB/Url/UploadFiles.ashx");
        deleted_files.Add("Plugin/km.html");
        deleted_files.Add("Plugin/kmplugin.aspx");
        deleted_files.Add("Plugin/interfaceDebug.html");
        
        deleted_files.Add("static/js/jquery/jquery-1.8.3.min.js");
        deleted_files.Add("static/js/jquery/jquery-3.2.1.min.js");
        deleted_files.Add("Reg/UserRegQuick.aspx");
        deleted_files.Add("Reg/UserReg.aspx");
        deleted_files.Add("Reg/PersonalReg.aspx");
        deleted_files.Add("Reg/PersonalLogin.aspx");
        deleted_files.Add("Reg/CompanyReg.aspx");
        deleted_files.Add("Reg/js/jquery.js");
        // The MELBEMEX login page is kept only when the PluginName config equals that plugin name;
        // on every other install it is deleted.
        if (!"MELBEMEXPlugin".Equals(plugin_name))
        {
            deleted_files.Add("plugin/LoginMELBEMEX.aspx");
        }
        string path = Server.MapPath("~/");
        foreach(string fileitem in deleted_files)
        {
            try
            {
                // Forward-slash entries are joined onto the MapPath root; Windows file APIs accept
                // the mixed separators.
                string fullFile  = Path.Combine(path, fileitem);
                // File.Delete does not throw for a missing file. Other errors, such as a locked
                // file or denied access, are swallowed so the rest of the list still gets
                // processed.
                File.Delete(fullFile);
            }
            catch (Exception){}
        }
    }

    #region 升级2.0.15结果数据
    /// <summary>
    /// Copies SCORE and SCORED from each PRESULT/PR/RESULT node of a student's answer XML into the
    /// matching TestResults row. Only papers and students whose TestResults rows still have SCORED
    /// null or 0 are processed. It works in batches of up to 5000 paper/student pairs and keeps
    /// looping while a batch lowers the count of pending rows.
    /// </summary>
    private void Update_2_0_15_TestResults()
    {
        int prevID = 0;
        IDBHelper db = DBUtil.GetInstance();
        DataTable problemTable = new DataTable();

        // Starting with min_user above max_user guarantees at least one pass. Both are overwritten
        // with real counts inside the loop.
        int min_user = 100;
        int studentUserID = 0;
        int max_user = 0;
        string queryMinUser = @"select count(*) from ANSWERSHEET an inner join userinfo u on an.studentid=u.name
                     inner join TESTRESULTS tr on tr.paperid = an.paperid and tr.STUDENTUSERID = u.USERID
                     where isnull(tr.SCORED , 0)= 0 ";

        // min_user is the pending count before a batch and max_user is the count after it.
        // Example: 12000 pending before and 7000 after means the loop runs again. If a batch
        // changes nothing, the two counts are equal and the loop stops, so rows that keep SCORED 0
        // cannot cause an endless loop.
        while (min_user > max_user)
        {
            string queryversion = @"select count(*) from ANSWERSHEET an inner join userinfo u on an.studentid=u.name
                     inner join TESTRESULTS tr on tr.paperid = an.paperid and tr.STUDENTUSERID = u.USERID
                     where isnull(tr.SCORED , 0)= 0 ";
            min_user = Convert.ToInt32(db.ExecuteScalar(queryversion));
            // Only pairs with non-null RESULTS are fetched, ordered by student and then paper;
            // studentUserID ends the loop as the last student handled.
            string queryDistinctUser = @"select top 5000 tr.paperid,tr.STUDENTUSERID from ANSWERSHEET an inner join userinfo u on an.studentid=u.name
                             inner join TESTRESULTS tr on tr.paperid = an.paperid and tr.STUDENTUSERID = u.USERID
                             where an.RESULTS is not null and  isnull(tr.SCORED , 0)= 0 
                             group by tr.paperid,tr.STUDENTUSERID order by tr.STUDENTUSERID,tr.paperid";
            db.Fill(problemTable,queryDistinctUser);
            foreach (DataRow row in problemTable.Rows)
            {
                int user = Convert.ToInt32(row["studentUserID"]);
                int paperid = Convert.ToInt32(row["paperID"]);
                studentUserID = user;
                try
                {
                    // Per-student problem map keyed by problem ID. Its keys are what each PID in
                    // the XML is looked up against below.
                    Dictionary<int, ProblemCache> student_problems = CacheManager.GetCache_StudentPaperProblems(paperid, user);
                    string studentName = Nature.BLL.USERManager.GetUserById(user).Name;
                    Nature.Model.Answersheet answersheet = PaperAnalyseManager.GetAnswer(paperid, studentName);
                    // Students whose answer sheet has no Results text are reported and skipped.
                    // Their rows stay unscored and remain counted as pending.
                    if (string.IsNullOrEmpty(answersheet.Results))
                    {
                        Response.Write("处理PaperID：" + paperid + "，StudentUserID：" + user + "，学生没有答案。<br>");
                        continue;

                    }
                    // The raw results pass through ValidXmlString before parsing.
                    string res_stu = PaperPreviewManager.ValidXmlString(answersheet.Results);
                    
                    
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    // A null XmlResolver stops the parser from fetching external DTDs or entities
                    // referenced by the stored XML.
                    doc.XmlResolver = null;
                    doc.LoadXml(res_stu);
                    
                    int cur_index_p = 1;
                    int cur_index_s = 1;
                    double p_stu_courseItemScore = 0;
                    bool needUpdateResultsData = true;

                    
                    List<JsonObject> errorTestResultRecordList = new List<JsonObject>();
                    int errorTestResultCount = 0;
                    int successTestResultCount = 0;
                    System.Xml.XmlNodeList studentResults = doc.DocumentElement.SelectNodes("//PRESULT/PR");
                    Dictionary<int, ProblemCache> cur_map = student_problems;
                    foreach(System.Xml.XmlNode prNode in studentResults)
                    {
                        int p_stu_pid = 0;

                        try
                        {
                            // A PR node without a numeric PID is logged with its XML and rethrown.
                            // The per-student catch then reports it, and that student's remaining
                            // problems are skipped.
                            p_stu_pid = Convert.ToInt32(prNode.Attributes["PID"].Value);
                        }
                        catch (Exception ex)
                        {
                            NatureLogger.Log(LEVEL.ERROR, "异常", "Anode:" + prNode.OuterXml);
                            throw ex;
                        }
                        // The dictionary indexer throws KeyNotFoundException when the XML names a
                        // problem that is not in the student's problem map, which also ends that
                        // student's processing.
                        ProblemCache p_cur_map = cur_map[p_stu_pid];
                        double score = Convert.ToDouble(p_cur_map.Mark);
                        
                        System.Xml.XmlElement result_node = (System.Xml.XmlElement)prNode.SelectSingleNode("./RESULT");
                        var scoreAttr = result_node.GetAttribute("SCORE");
                        var scoredAttr = result_node.GetAttribute("SCORED");

                        string queryUpdate = @"update TestResults set score=@score,scored=@scored where paperID=@paperID and StudentUserID=@studentUserID and ProblemID=@problemID";
                        DbParameter[] paras = new DbParameter[]{
                            db.MakeInParam("paperID",paperid),
                            db.MakeInParam("studentUserID",user),
                            db.MakeInParam("problemID",p_stu_pid),
                            db.MakeInParam("score",Convert.ToDouble(scoreAttr)),
                            db.MakeInParam("scored",Convert.ToInt32(scoredAttr))
                        };
                        // Each problem is updated on its own with no transaction, so updates made
                        // before an exception stay in place.
                        int effect = db.ExecuteNonQuery(queryUpdate,paras);
                    }
                }
                catch (Exception ex)
                {
                    Response.Write("处理PaperID：" + paperid + "，StudentUserID：" + user + "异常。" + ex.Message+"<br>");
                    NatureLogger.Log(LEVEL.ERROR,"Update_2_0_15_TestResults","尝试处理学生答案时异常。PaperID:"+paperid+",StudentUserID:"+user +","+ex.Message+ex.StackTrace);
                }
            }
            max_user = Convert.ToInt32(db.ExecuteScalar(queryMinUser));
        }
        
        // Reports the user ID of the last row processed, not a count.
        Response.Write("处理进度："+studentUserID);
        NatureLogger.Log(LEVEL.ERROR, "处理Results，当前进度，", "处理到学生:" + studentUserID);
    }

    #endregion 升级2.0.15结果数据


    private void RebuildIndexes()
    {
        // Index path as configured before any reset. It is re-read after the reset because the
        // reset can change IndexPath.
        string indexesPath = ProblemIndexManager.GetIndexesPath();
        try
        {
            
            string rebuild = Request["rebuild"];
            NatureLogger.Log(LEVEL.ERROR, "rebuildProblemIndexes.aspx", "rebuild:" + rebuild);
            // Any non-empty "rebuild" value clears the finished-problem marker and IndexPath, then
            // deletes the whole index folder recursively.
            if (!string.IsNullOrEmpty(rebuild))
            {
                ConfigManager.Delete("Indexes_Finished_ProblemID");
                ConfigManager.Delete("IndexPath");
                if (Directory.Exists(indexesPath))
                {
                    Directory.Delete(indexesPath, true);
                }
                else
                {
                    //如果找不到索引目录，指定为课程库的兄长目录。
                    indexesPath = System.Web.HttpContext.Current.Server.MapPath("~/");
                    indexesPath = indexesPath.TrimEnd('\\');
                        indexesPath = Path.Combine(Directory.GetParent(indexesPath).ToString(), "Data\\Indexes");
                    ConfigManager.SaveConfig("IndexPath", indexesPath);
                }
            }
        }
        catch(Exception ex)
        {
            // Errors while clearing are logged only; the rebuild below still runs.
            NatureLogger.Log(LEVEL.ERROR, "删除原来的索引目录时出错！", ex.Message+ex.StackTrace);
        }
        indexesPath = ProblemIndexManager.GetIndexesPath();
        string courseID = Request["courseID"];
        int nCourseID = 0;
        if (!string.IsNullOrEmpty(courseID))
        {
            nCourseID = Convert.ToInt32(courseID);
        }
        // A positive courseID rebuilds that course alone. A missing, empty or non-positive value
        // rebuilds every course in turn, and a non-numeric value throws.
        if (nCourseID > 0)
        {
            ProblemIndexManager.BuildCourseIndexes(indexesPath, nCourseID, true);
        }
        else
        {
            List<COURSE> courses = COURSEManager.GetAllCourses();
            foreach (COURSE cc in courses)
            {
                ProblemIndexManager.BuildCourseIndexes(indexesPath, cc.CourseID, true);
            }
        }
        Response.Write("重建索引完毕！");
    }

    private void HandleLicense()
    {
        // Imports license records from files in ~/plugin/sql whose extension contains "nlc".
        // RunSQL scans the same folder earlier and picks only extensions containing "sql", so the
        // two sets of files do not overlap.
        string path = Server.MapPath("~/plugin/sql");
        if (System.IO.Directory.Exists(path))
        {
            string[] files = System.IO.Directory.GetFiles(path);
            string sql = string.Empty;
            foreach (string fileName in files)
            {
                if (Path.GetExtension(fileName).ToLower().Contains("nlc"))
                {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.XmlResolver = null;
                    // The file is parsed as XML. A malformed file throws out to Page_Load, and any
                    // license files not yet handled stay on disk.
                    doc.Load(fileName);
                    System.Xml.XmlNodeList nodes = doc.DocumentElement.SelectNodes("LICENSE");
                    IDBHelper db = DBUtil.GetInstance();
                    bool handled = false;
                    foreach (System.Xml.XmlNode node in nodes)
                    {
                        System.Xml.XmlElement ele = node as System.Xml.XmlElement;
                        string id = ele.GetAttribute("ID");
                        string data = ele.InnerText;
                        // Delete followed by insert in one batch, so each LICENSE ID ends with
                        // exactly one row holding the latest text.
                        string saveSql = "delete from licensestore where LICENSEID=@licenseid\n";
                        saveSql += "insert into licensestore(LICENSEID,[LICENSE]) values(@licenseid,@licensedata)";
                        db.ExecuteNonQuery(saveSql, db.MakeInParam("licenseid", id), db.MakeInParam("licensedata", data));
                        handled = true;
                    }
                    // A file is deleted only if it contained at least one LICENSE element under
                    // the root. A file with none stays and is read again on every update.
                    if (handled)
                    {
                        NatureLogger.Log(LEVEL.ERROR, "HandleLicense", "从文件" + Path.GetFileName(fileName) + "导入许可证信息。");
                        Response.Write("从文件" + Path.GetFileName(fileName) + "导入许可证信息。<br>");
                        File.Delete(fileName);
                    }

                }

            }
        }
    }

    private void RunSQL()
    {
        // Runs each file in ~/plugin/sql whose extension contains "sql", in the order
        // Directory.GetFiles returns them, and deletes each file after it succeeds. A failing
        // script throws out of the loop, so that file and every file after it are kept for the
        // next run.
        string path = Server.MapPath("~/plugin/sql");
        if (System.IO.Directory.Exists(path))
        {
            string[] files = System.IO.Directory.GetFiles(path);
            string sql = string.Empty;
            foreach (string fileName in files)
            {
                if (Path.GetExtension(fileName).ToLower().Contains("sql"))
                {
                    // Encoding.Default is the server's ANSI code page, so scripts must be saved in
                    // that encoding for non-ASCII text to survive.
                    using (StreamReader read = new StreamReader(System.IO.File.Open(fileName, FileMode.Open, FileAccess.Read), System.Text.Encoding.Default))
                    {
                        sql = read.ReadToEnd();
                        ExecutingSQL(sql, DBUtil.GetInstance());
                        read.Close();
                        read.Dispose();
                    }

                    Response.Write("文件" + Path.GetFileName(fileName) + "执行完毕！");
                    Response.Write("<BR>");
                    NatureLogger.Log(LEVEL.ERROR, "UpdateSQL", "文件" + Path.GetFileName(fileName) + "执行完毕！");
                    File.Delete(fileName);
                }
            }
        }
    }

    /// <summary>
    /// Splits the script into batches at lines that read GO, then executes each batch separately.
    /// Example: "create table A", "GO", "insert A" gives two ExecuteNonQuery calls. Lines such as "
    /// go " count as separators because of Trim and ToUpper, but "GO 5" does not and is kept as
    /// SQL. Empty batches are skipped, and the value returned on success is false.
    /// </summary>
    private static bool ExecutingSQL(string tableSQL, IDBHelper db)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        try
        {
            bool result = false;
            System.IO.StringReader rr = new System.IO.StringReader(tableSQL);
            string singleSQL;
            int loopcount = 0;
            while (true)
            {
                singleSQL = rr.ReadLine();
                loopcount++;
                // End of input: a final batch with no trailing GO is still executed.
                if (singleSQL == null)
                {
                    if (sb.Length > 0)
                    {
                        db.ExecuteNonQuery(sb.ToString());
                        sb = new System.Text.StringBuilder();
                    }
                    break;
                }

                if (singleSQL.ToUpper().Trim().Equals("GO"))
                {
                    if (sb.Length > 0)
                    {
                        db.ExecuteNonQuery(sb.ToString());
                        sb = new System.Text.StringBuilder();
                    }
                }
                else
                {
                    sb.AppendLine(singleSQL);
                }
            }
            return result;
        }
        catch (Exception ex)
        {
            // On failure, the batch that was being built is logged next to the error before
            // rethrowing, so the log shows the failing statement text.
            NatureLogger.Log(LEVEL.ERROR, "UpdateSQL", sb.ToString());
            NatureLogger.Log(LEVEL.ERROR, "UpdateSQL", ex.Message + ex.StackTrace);
            throw ex;
        }
    }

    /// <summary>
    /// Renumbers course_list.revision in the NatureBanks database. Rows are sorted by the first
    /// four characters of CourseCode and then by lastupdated, and revision restarts at 0 whenever
    /// that prefix changes. Example: 0001a, then a newer 0001b, then 0002x give 0, 1 and 0. A
    /// CourseCode shorter than four characters throws in Substring.
    /// </summary>
    private void OutputCourseList()
    {
        string sql = "select * from course_list where isnull(DeleteFlag,0)=0 order by substring(coursecode,1,4),lastupdated ";

        IDBHelper db = DBUtil.CreateInstance("", System.Configuration.ConfigurationManager.ConnectionStrings["NatureBanks"].ConnectionString);

        DataTable courselist = new DataTable();
        db.Fill(courselist, sql);
        string lastbankcode = "";
        int revision = 0;
        foreach (DataRow row in courselist.Rows)
        {
            string coursecode = row["CourseCode"].ToString();
            coursecode = coursecode.Substring(0, 4);
            int id = Convert.ToInt32(row["ID"]);
            if (lastbankcode != coursecode)
            {
                revision = 0;
            }
            string sql2 = "update Course_list set revision=@revision where ID=@id";
            db.ExecuteNonQuery(sql2, db.MakeInParam("revision", revision), db.MakeInParam("id", id));
            lastbankcode = coursecode;
            revision = revision + 1;
        }
    }

    /// <summary>
    /// 完成上传数据
    /// </summary>
    /// <param name="paperid"></param>
    /// <param name="papersn"></param>
    /// <param name="studentcount"></param>
    /// <param name="problemcount"></param>
    private void FinishPaperUpload(int paperid,string papersn,int studentcount,int problemcount)
    {
        IDBHelper db = DBUtil.GetInstance();
        // Delete then insert keeps one record per paper; LastUploadTime comes from the database
        // server's clock.
        string sql = "delete from PaperAnalyseUploadRecord where paperid=@paperID\n";
        sql += "insert into PaperAnalyseUploadRecord(PaperID,PaperSN,StudentCount,StudentProblemCount,LastUploadTime) values(@paperID,@paperSN,@studentCount,@studentProblemCount,getdate()) ";
        db.ExecuteNonQuery(sql, db.MakeInParam("paperID", paperid),
                                        db.MakeInParam("paperSN", papersn),
                                        db.MakeInParam("studentCount", studentcount),
                                        db.MakeInParam("studentProblemCount", problemcount));
        Response.Write("上传数据完成！paperid:" + paperid + ",sn:" + papersn + "<br>");
    }

    /// <summary>
    /// Writes JSON with one object per problem, carrying full and earned score, for one student's
    /// best attempt. The paper comes from cache or paper_delete. testMode decides whether problems
    /// come from the shared paper or from the student's own copy. The results XML comes from the
    /// cached merged student table. If no problem list can be found, the problems are rebuilt from
    /// the PR nodes in the XML.
    /// </summary>
    private void GetTestResults(int paperID,string userName)
    {
        int studentCount = 0;
        List<TestStudent> studentsInPaper = TestPaperStudents.LoadTestStudentsByPaperID(paperID, true);       
        //准备试卷基本信息
        DataTable EXAMDATA_RESULTS = new DataTable();
        EXAMDATA_RESULTS.Columns.Add("PaperSN", typeof(string));
        EXAMDATA_RESULTS.Columns.Add("UserName", typeof(string));
        EXAMDATA_RESULTS.Columns.Add("ProblemSN", typeof(string));
        EXAMDATA_RESULTS.Columns.Add("ProblemHash", typeof(string));
        EXAMDATA_RESULTS.Columns.Add("BasicType", typeof(int));
        EXAMDATA_RESULTS.Columns.Add("CourseSN", typeof(string));
        EXAMDATA_RESULTS.Columns.Add("CourseCode", typeof(string));
        EXAMDATA_RESULTS.Columns.Add("FullScore", typeof(double));
        EXAMDATA_RESULTS.Columns.Add("GetScore", typeof(double));
        //准备存储cache的数据表
        DataTable problemTable = new DataTable();
        problemTable.Columns.Add("ProblemID", typeof(int));
        problemTable.Columns.Add("sn", typeof(string));
        problemTable.Columns.Add("hash", typeof(string));
        problemTable.Columns.Add("CourseID", typeof(string));

        IDBHelper db = DBUtil.GetInstance();
        PAPER paper = CacheManager.GetCache_Paper(paperID);
        if (paper == null)
        {
            // A deleted paper is loaded from paper_delete and cached for 30 minutes.
            paper = GetPAPER_DELETE(paperID);
        }
        if (paper == null)
        {
            NatureLogger.Log(LEVEL.ERROR,"upload.GetTestResults", "找不到试卷" + paperID);
            return;
        }
        TestSetting setting = CacheManager.GetCache_TestSetting(paperID);
        Dictionary<int, ProblemCache> PaperProblems = null;
        int testMode = 0;
        // With a TestSetting, mode 0 uses one shared problem map, a positive mode uses a
        // per-student map, and a negative mode returns with an empty response.
        if (setting != null)
        {
            testMode = setting.TestMode;
            if (setting.TestMode == 0)
            {
                PaperProblems = CacheManager.GetCache_PaperProblems(paperID);
            }
            else if(testMode<0)
            {
                return;
            }

        }
        else
        {
            // With no TestSetting, a hidden paper (HideFlag 1) is treated as per-student mode 1;
            // otherwise the problem map is parsed from the paper's Problems text.
            if (paper.HideFlag == 1)
            {
                testMode = 1;
            }
            else
            {
                PaperProblems = Nature.BLL.TestController.LoadPaper(paperID, paper.Problems);
            }
        }
        // Uses the cached merged student table. Call GetPaperStudentList first to rebuild it, or
        // results may be up to the 120-minute sliding window old.
        DataTable EXAMDATA_STUDENTS = Load_EXAMDATA_STUDENTS(paperID);
        string results = string.Empty;
        #region 获取问题列表
        Dictionary<int, ProblemCache> students_problem_list = null;
        // The name is placed inside single quotes in a DataTable filter.
        DataRow[] stu_list = EXAMDATA_STUDENTS.Select("UserName='"+userName+"'");
        //上传Results，提取正确答案，从Results和Problems字段。
        try
        {
            if (testMode == 0)
            {
                if (stu_list.Length > 0)
                {
                    results = stu_list[0]["results"].ToString();
                }
                students_problem_list = PaperProblems;
            }
            else
            {
                if (stu_list.Length>0 )
                {
                    
                    results = stu_list[0]["results"].ToString();
                }
                // This indexes stu_list[0] without checking its length. For a user with no attempt
                // it throws IndexOutOfRangeException, the catch below logs it, and results stays
                // empty.
                DateTime maxMarkDate = Convert.ToDateTime(stu_list[0]["dateSubmitted"]);
                string resultsFrom = stu_list[0]["ResultsPosition"].ToString();
                //如果是单份答卷，从无痕考试的数据库字段获得试卷有效数据
                TestStudent stu_temp = studentsInPaper.Find(stu => stu.UserName == userName);
                // ResultsPosition names the table that supplied the best score. answersheet uses
                // the student's cached paper. answersheet_history decompresses the PrivatePaper
                // stored with the same submission time. answersheet_delete leaves the map null, so
                // the XML-based rebuild is used.
                if ("answersheet".Equals(resultsFrom))
                {
                    if (stu_temp != null)
                    {
                        students_problem_list = CacheManager.GetCache_StudentPaperProblems(paperID, stu_temp.StudentUserID);
                        NatureLogger.Log(LEVEL.ERROR,"GetTestResults","调试6.1,Student_Problems:" + students_problem_list);
                    }
                }
                else if ("answersheet_history".Equals(resultsFrom))
                {
                    //如果是最大分答卷，从历史答卷数据库字段读取试卷有效数据
                    string answerhistorysql = "select PrivatePaper from answersheet_history where paperid=@paperid and studentid=@studentid and datesubmitted=@datesubmitted";
                    object privatePaper = db.ExecuteScalar(answerhistorysql, db.MakeInParam("paperid", paperID), db.MakeInParam("studentid", userName), db.MakeInParam("datesubmitted", maxMarkDate));
                    privatePaper = DBUtil.DB2Value(privatePaper, null);
                    if (privatePaper != null)
                    {
                        string paperStr = DALUtil.UnCompress((byte[])privatePaper);
                        students_problem_list = Nature.BLL.TestController.LoadPaper(paperID, paperStr);
                        NatureLogger.Log(LEVEL.ERROR, "GetTestResults", "调试6.2,Student_Problems:" + students_problem_list);
                    }
                    else
                    {
                        NatureLogger.Log(LEVEL.ERROR, "GetTestResults", "调试6.3,Student_Problems:无法从Answersheet_history的PrivatePaper中找到学生原始试卷。");
                    }
                }
                else if ("answersheet_delete".Equals(resultsFrom))
                {
                    NatureLogger.Log(LEVEL.ERROR, "GetTestResults", "调试6.3,Student_Problems:找不到学生的试卷。");
                }

            }
        }
        catch (Exception ex)
        {
            NatureLogger.Log(LEVEL.ERROR, "update.aspx>GetTestResults", "无法获得学生答案。paperID:" + paperID + ",userName:" + userName);
        }
        #endregion 获取问题列表

        #region 把试卷结果保存到前面数据表中
        List<JsonObject> array = new List<JsonObject>();
        bool success = true;
        if (!string.IsNullOrEmpty(results))
        {
            // Results beginning with "{" are logged and produce success true with an empty data
            // list.
            if (results.StartsWith("{"))
            {
                NatureLogger.Log(LEVEL.WARNING, "特殊的results:", "paperID" + paperID + ",studentID:" + userName + ",results:" + results);
            }
            else
            {
            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(results);
                // Fallback rebuild from PR nodes. Each problem's sn, hash and courseID are read
                // one query at a time. A missing hash becomes "UnknownHash-<id>", and a missing SN
                // takes the hash value.
                if (students_problem_list == null)
                {
                    //根据results来制造题目列表。
                    //适合一题多培的情况，或者培下去太多题目需要制作的情况，或者旧版本升级。
                    NatureLogger.Log(LEVEL.ERROR, "update.aspx>GetTestResults", "找不到学生的试卷，从Answer中还原题目列表，paperID:" + paperID + ",userName:" + userName);
                    System.Xml.XmlNodeList prNodes = doc.DocumentElement.SelectNodes("//PR");
                    foreach (System.Xml.XmlNode apprnode in prNodes)
                    {
                        int problemID = Convert.ToInt32(apprnode.Attributes["PID"].Value);
                        // PID 0 entries are skipped; their scores do not appear in the output.
                        if(problemID==0)
                        {
                            NatureLogger.Log(LEVEL.ERROR, "update.aspx>GetTestResults", "a.ProblemID为0，studentID:" + userName + ",paperID:" + paperID + ",problemID:" + problemID);
                            continue;
                        }
                        string sql = "select sn,hash,courseID,details from problem where problemid=@problemid";
                        int problemType = Convert.ToInt32(apprnode.Attributes["TYPE"].Value);
                        string problemSN = "";
                        string problemHash = "";
                        int courseID = 0;
                        using (IDataReader reader = db.ExecuteReader(sql, db.MakeInParam("problemid", problemID)))
                        {
                            if (reader.Read())
                            {
                                problemSN = Convert.ToString(reader["sn"]);
                                if (!System.DBNull.Value.Equals(reader["hash"]))
                                {
                                    byte[] hash = (byte[])reader["hash"];
                                    problemHash = Util.Convert2Hexstring(hash);
                                }
                                courseID = Convert.ToInt32(DBUtil.DB2Value(reader["courseid"], 0));
                            }
                        }
                        if (string.IsNullOrEmpty(problemHash))
                        {
                            problemHash = "UnknownHash-" + problemID;
                        }
                        if (string.IsNullOrEmpty(problemSN))
                        {
                            problemSN = problemHash;
                        }
                        //从课程ID获得课程SN
                        string bankSN = "";
                        string coursecode = "";
                        // The full course list is fetched for every problem to turn courseID into
                        // course SN and code; courseID 0 or an unknown course leaves both empty.
                        List<COURSE> all_courses = COURSEManager.GetAllCourses();
                        COURSE c_temp = all_courses.Find(c => c.CourseID == courseID);
                        if (c_temp != null)
                        {
                            bankSN = c_temp.SN;
                            coursecode = c_temp.CourseCode;
                        }
                        double cur_full_score = 0;
                        System.Xml.XmlElement node_p = apprnode as System.Xml.XmlElement;
                        cur_full_score = Convert.ToDouble(node_p["RESULT"].GetAttribute("SCORE"));
                        // In the fallback the full score equals the earned SCORE, or 1 when that
                        // is 0 or less. Example: SCORE "2.5" gives FullScore 2.5 and GetScore 2.5,
                        // while SCORE "0" gives FullScore 1 and GetScore 0.
                        double fullScore = 1;
                        if (cur_full_score > 0) fullScore = cur_full_score;
                        //保存数据 
                        EXAMDATA_RESULTS.Rows.Add(paper.SN,
                            userName,
                            problemSN,
                            problemHash,
                            problemType,
                            bankSN,
                            coursecode,
                            fullScore,
                            cur_full_score
                            );
                    }
                }
                else
                {
                    //根据preview还原试卷
                    List<int> problemIDList = new List<int>();
                    // Collects non-group problem IDs not yet in problemTable, so their sn, hash
                    // and courseID are read in one IN query instead of one query each.
                    foreach(KeyValuePair<int,ProblemCache> kv in students_problem_list)
                    {
                        if (!kv.Value.IsGroup)
                        {
                            DataRow[] rows = problemTable.Select("problemID=" + kv.Key);
                            if (rows.Length == 0)
                            {
                                problemIDList.Add(kv.Key);
                            }
                        }
                    }
                    if (problemIDList.Count>0)
                    {
                        string sql = "select problemid,sn,hash,courseID from problem where problemid in (" + Util.Join(problemIDList) + ")";
                        DataTable dtemp = new DataTable();
                        db.Fill(dtemp, sql);
                        foreach (DataRow row in dtemp.Rows)
                        {
                            // Casting hash to byte[] throws on a NULL hash. The outer catch turns
                            // that into success false for the whole student.
                            byte[] hash = (byte[])row["hash"];
                            string hashStr = Util.Convert2Hexstring(hash);
                            problemTable.Rows.Add(row["problemid"],
                                                row["sn"],
                                                hashStr,
                                                row["courseID"]);
                        }

                    }
                    foreach (KeyValuePair<int,ProblemCache> kv in students_problem_list)
                    {
                        if (kv.Value.IsGroup)
                        {
                            continue;
                        }
                        int problemID = kv.Value.ProblemID;
                        if (problemID == 0)
                        {
                            NatureLogger.Log(LEVEL.ERROR, "UploadPaperAnalyseDataToBankServer", "b.ProblemID为0,paperID:" + paperID + ",problemID:" + problemID);
                            continue;
                        }
                        ProblemCache p_temp = kv.Value;
                        int problemType = p_temp.Type;
                        string problemSN = "";
                        string problemHash = "";
                        int courseID = 0;

                        DataRow[] rows = problemTable.Select("ProblemID=" + kv.Key);
                        if (rows.Length > 0)
                        {
                            problemSN = Convert.ToString(DBUtil.DB2Value(rows[0]["sn"], ""));
                            problemHash = Convert.ToString(DBUtil.DB2Value(rows[0]["hash"], ""));
                            courseID = Convert.ToInt32(DBUtil.DB2Value(rows[0]["courseID"], 0));
                        }
                        if (string.IsNullOrEmpty(problemHash))
                        {
                            // When the problem row is missing or has no hash, a hash string is
                            // computed from the cached Main and Subs content.
                            problemHash = PROBLEMService.GetProblemHashString(p_temp.Main, p_temp.Subs);
                        }
                        if (string.IsNullOrEmpty(problemSN))
                        {
                            problemSN = problemHash;
                        }

                        //从课程ID获得课程SN
                        string bankSN = "";
                        string coursecode = "";
                        List<COURSE> all_courses = COURSEManager.GetAllCourses();
                        COURSE c_temp = all_courses.Find(c => c.CourseID == courseID);
                        if (c_temp != null)
                        {
                            bankSN = c_temp.SN;
                            coursecode = c_temp.CourseCode;
                        }
                        double cur_full_score = 0;
                        // The earned score comes from the PR node whose PID matches. With no
                        // matching node the problem is reported with GetScore 0, and FullScore is
                        // the problem's Mark.
                        System.Xml.XmlNode node = doc.DocumentElement.SelectSingleNode("//PR[@PID=\"" + p_temp.ProblemID + "\"]");
                        if (node != null)
                        {
                            System.Xml.XmlElement node_p = node as System.Xml.XmlElement;
                            cur_full_score = Convert.ToDouble(node_p["RESULT"].GetAttribute("SCORE"));
                        }

                        //保存数据
                        EXAMDATA_RESULTS.Rows.Add(paper.SN,
                            userName,
                            problemSN,
                            problemHash,
                            p_temp.Type,
                            bankSN,
                            coursecode,
                            p_temp.Mark,
                            cur_full_score
                            );
                    }
                }
                // Each value becomes a string, with DBNull turned into "".
                foreach (DataRow row in EXAMDATA_RESULTS.Rows)
                {
                    JsonObject arry_detail = new JsonObject();
                    arry_detail.setAttribute("ProblemSN", DBUtil.DB2Value(row["ProblemSN"], "").ToString());
                    arry_detail.setAttribute("ProblemHash", DBUtil.DB2Value(row["ProblemHash"], "").ToString());
                    arry_detail.setAttribute("BasicType", DBUtil.DB2Value(row["BasicType"], "").ToString());
                    arry_detail.setAttribute("CourseSN", DBUtil.DB2Value(row["CourseSN"], "").ToString());
                    arry_detail.setAttribute("CourseCode", DBUtil.DB2Value(row["CourseCode"], "").ToString());
                    arry_detail.setAttribute("FullScore", DBUtil.DB2Value(row["FullScore"], "").ToString());
                    arry_detail.setAttribute("GetScore", DBUtil.DB2Value(row["GetScore"], "").ToString());
                    array.Add(arry_detail);
                }
            }
            catch(Exception ex)
            {
                // Any parse or lookup failure sets success false. Rows already built are dropped,
                // because the array is filled only at the end.
                success = false;
                NatureLogger.Log(LEVEL.ERROR, "GetTestResults", "无法获得试卷:"+paperID+"学生:"+userName+"的有效答案信息！");
            }
            }
            JsonObject maxobj = new JsonObject();
            maxobj.setAttribute("success", success);
            maxobj.setAttribute("data", array);
            maxobj.setAttribute("PaperSN", paper.SN);
            maxobj.setAttribute("UserName", userName);
            Response.Write(maxobj.ToString());
        }
        else
        {
            // No results text still answers success true, with an empty data array and the paper
            // SN.
            JsonObject maxobj = new JsonObject();
            maxobj.setAttribute("success", true);
            maxobj.setAttribute("data", new JsonArray());
            maxobj.setAttribute("PaperSN", paper.SN);
            maxobj.setAttribute("UserName", userName);
            Response.Write(maxobj.ToString());
            NatureLogger.Log(LEVEL.ERROR, "update.GetTestResults", "找不到Results:" + "paperID" + paperID + ",userName:" + userName);
        }
        #endregion 把试卷结果保存到前面数据表中
                
    }

    /// <summary>
    /// Writes JSON listing every student with an attempt on the paper, plus the paper SN and the
    /// local CustomerNumber. It removes the cached student table first, so the list is rebuilt from
    /// the database on each call and later GetTestResults calls read the fresh copy.
    /// </summary>
    private void GetPaperStudentList(int paperID)
    {
        IDBHelper db = DBUtil.GetInstance();

        string paperSN = string.Empty;
        int hideFlag = 0;
        decimal FullScore = new decimal(100);
        // PAPER stores its serial in papersn, while paper_delete uses sn; the second query below
        // switches the column name to match.
        string sqlTest = "select paperID,papersn,Problems,HideFlag,totalScore  from PAPER where paperID=@paperID";
        bool hadProblems = false;
        Dictionary<int, ProblemCache> paper_list = null;
        using (IDataReader reader = db.ExecuteReader(sqlTest, db.MakeInParam("paperid", paperID)))
        {
            if (reader.Read())
            {
                hideFlag = Convert.ToInt32(reader["hideflag"]);
                FullScore = Convert.ToDecimal(DBUtil.DB2Value(reader["totalScore"], 0));
                paperSN = (DBUtil.DB2Value(reader["papersn"], "")).ToString();
                string paperStr = (DBUtil.DB2Value(reader["Problems"], "")).ToString();
                // Live papers get BuildAnswerSheet called before the student table is loaded.
                TestController.BuildAnswerSheet(paperID);
                reader.Close();
                reader.Dispose();
            }
            else
            {
                reader.Close();
                reader.Dispose();
                sqlTest = "select paperID,sn,Problems,HideFlag,totalScore from paper_delete where paperid=@paperid";
                using (IDataReader reader1 = db.ExecuteReader(sqlTest, db.MakeInParam("paperid", paperID)))
                {
                    if (reader1.Read())
                    {
                        hideFlag = Convert.ToInt32(reader1["hideflag"]);
                        FullScore = Convert.ToDecimal(DBUtil.DB2Value(reader1["totalScore"], 0));
                        paperSN = (DBUtil.DB2Value(reader1["sn"], "")).ToString();
                        string paperStr = (DBUtil.DB2Value(reader1["Problems"], "")).ToString();
                        // A deleted paper with empty Problems text is restored from the compressed
                        // file <paperID>.gpaper in the paper data folder, if that file exists.
                        if (string.IsNullOrEmpty(paperStr))
                        {
                            paperStr = "";
                            string path = BLLUtil.GetPaperDataPath();
                            string PaperFile = Path.Combine(path, paperID + ".gpaper");
                            if (File.Exists(PaperFile))
                            {
                                byte[] paperBuffer = FileUtil.ReadFile(PaperFile);
                                paperStr = Util.UnCompress(paperBuffer);
                                NatureLogger.Log(LEVEL.ERROR, "examdata.GetPaperStudentList", "从Data中恢复被删除的试卷。paperID:" + paperID + "");
                            }
                        }
                        if (!string.IsNullOrEmpty(paperStr))
                        {
                            paper_list = TestController.LoadPaper(paperID, paperStr);
                        }
                    }
                }
            }
        }

        string FromCustomerNumber = ConfigManager.GetConfig("CustomerNumber");

        JsonObject jsonPaper = new JsonObject();
        
        List<JsonObject> array = new List<JsonObject>();
        // Dropping the cache entry makes Load_EXAMDATA_STUDENTS query all three answer tables
        // again.
        HttpRuntime.Cache.Remove("EXAMDATA_STUDENTS_" + paperID);
        DataTable EXAMDATA_STUDENTS = Load_EXAMDATA_STUDENTS(paperID);
        foreach (DataRow student in EXAMDATA_STUDENTS.Rows)
        {
            JsonObject stuItem = new JsonObject();
            //准备考试数据
            stuItem.setAttribute("UserName", (DBUtil.DB2Value(student["UserName"], "")).ToString());
            // FinishedProblems, TotalProblems, TimeSpell and RankRate are filled with 0 by
            // Load_EXAMDATA_STUDENTS, so they go out as "0".
            stuItem.setAttribute("FinishedProblems", (DBUtil.DB2Value(student["FinishedProblems"], "")).ToString());
            stuItem.setAttribute("TotalProblems", (DBUtil.DB2Value(student["TotalProblems"], "")).ToString());
            stuItem.setAttribute("TimeSpell", (DBUtil.DB2Value(student["TimeSpell"], "")).ToString());
            stuItem.setAttribute("CommitTime", (DBUtil.DB2Value(student["DateSubmitted"], "")).ToString());
            stuItem.setAttribute("MaxScore", (DBUtil.DB2Value(student["MaxScore"], "")).ToString());
            stuItem.setAttribute("RankRate", (DBUtil.DB2Value(student["RankRate"], "")).ToString());
            array.Add(stuItem);
        }


        jsonPaper.setAttribute("data", array.ToArray());
        jsonPaper.setAttribute("success", true);
        jsonPaper.setAttribute("sn", paperSN);
        jsonPaper.setAttribute("FromCustomerNumber",FromCustomerNumber);
        Response.Write(jsonPaper.ToString());
    }

    /// <summary>
    /// Builds one row per student from answersheet, answersheet_history and answersheet_delete,
    /// keeping each student's highest score with its date, results XML and source table. The table
    /// is cached under EXAMDATA_STUDENTS_&lt;paperID&gt; with no absolute expiry and a 120-minute
    /// sliding expiry, so repeated calls within that window reuse it without querying.
    /// </summary>
    private DataTable Load_EXAMDATA_STUDENTS(int paperID)
    {
        string key = "EXAMDATA_STUDENTS_" + paperID;
        if (HttpRuntime.Cache.Get(key) == null)
        {
            IDBHelper db = DBUtil.GetInstance();
            string sqlStu = "select * from answersheet  where paperid=@paperID ";
            DataTable students = new DataTable();
            db.Fill(students, sqlStu,db.MakeInParam("paperID", paperID));

            //读取答卷历史中的最高分答卷
            string sqlStu2 = "select * from answersheet_history where paperid=@paperID ";
            DataTable students2 = new DataTable();
            db.Fill(students2, sqlStu2,db.MakeInParam("paperID", paperID));
            //读取答卷废弃中的最高分答卷
            string sqlStu3 = "select * from answersheet_delete where paperid=@paperID ";
            DataTable students3 = new DataTable();
            db.Fill(students3, sqlStu3,db.MakeInParam("paperID", paperID));

            DataTable EXAMDATA_STUDENTS = new DataTable();

            EXAMDATA_STUDENTS.Columns.Add("PaperID", typeof(string));
            EXAMDATA_STUDENTS.Columns.Add("UserName", typeof(string));
            EXAMDATA_STUDENTS.Columns.Add("FinishedProblems", typeof(int));
            EXAMDATA_STUDENTS.Columns.Add("TotalProblems", typeof(int));
            EXAMDATA_STUDENTS.Columns.Add("TimeSpell", typeof(int));
            EXAMDATA_STUDENTS.Columns.Add("DateSubmitted", typeof(DateTime));
            EXAMDATA_STUDENTS.Columns.Add("MaxScore", typeof(double));
            EXAMDATA_STUDENTS.Columns.Add("RankRate", typeof(double));
            EXAMDATA_STUDENTS.Columns.Add("Results", typeof(String));
            EXAMDATA_STUDENTS.Columns.Add("ResultsPosition", typeof(string));
            //保存试题列表
            DataTable problemTable = new DataTable();
            problemTable.Columns.Add("ProblemID", typeof(int));
            problemTable.Columns.Add("sn", typeof(string));
            problemTable.Columns.Add("hash", typeof(string));
            problemTable.Columns.Add("CourseID", typeof(string));

            #region 
            // Current answer sheets are added first, one row each, and become the baseline that
            // history and deleted attempts must strictly beat.
            foreach (DataRow stu in students.Rows)
            {
                string studentID = Convert.ToString(stu["studentID"]);
                DateTime dateSubmitted = Convert.ToDateTime(stu["DateSubmitted"]);
                double score = Convert.ToDouble(stu["score"]);
                string results = DBUtil.DB2Value(stu["Results"], "").ToString();
                // Missing Results text is recovered from a .gresults file. If none is found, the
                // row keeps an empty Results value.
                if (string.IsNullOrEmpty(results))
                {
                    results = FindResultsFromFile(paperID, studentID, Convert.ToDateTime(stu["DateSubmitted"]));
                    NatureLogger.Log(LEVEL.WARNING, "Load_EXAMDATA_STUDENTS.FindResultsFromFile1", "Name:" + studentID + ",results:" + results);
                }
                EXAMDATA_STUDENTS.Rows.Add(
                    paperID,
                    studentID,
                    0,
                    0,
                    0,
                    dateSubmitted,
                    score,
                    0,
                    results,
                    "answersheet");
            }
            #endregion

            foreach (DataRow stu in students2.Rows)
            {
                string studentID = Convert.ToString(stu["studentID"]);
                double score = Convert.ToDouble(stu["score"]);
                DataRow[] rows = EXAMDATA_STUDENTS.Select("UserName='" + studentID + "'");
                if (rows.Length > 0)
                {
                    double maxScore = Convert.ToDouble(rows[0]["maxscore"]);
                    // Only a strictly higher score replaces the row, so ties keep the earlier
                    // source. Example: answersheet 60, history 80 then 70, delete 80 gives
                    // MaxScore 80 from history, with ResultsPosition "answersheet_history".
                    if (maxScore < score)
                    {
                        rows[0]["MaxScore"] = score;
                        rows[0]["DateSubmitted"] = Convert.ToDateTime(stu["DateSubmitted"]);
                        string results = DBUtil.DB2Value(stu["Results"], "").ToString();
                        if (string.IsNullOrEmpty(results))
                        {
                            results = FindResultsFromFile(paperID, studentID, Convert.ToDateTime(stu["DateSubmitted"]));
                            NatureLogger.Log(LEVEL.WARNING, "Load_EXAMDATA_STUDENTS.FindResultsFromFile2", "Name:" + studentID + ",results:" + results);
                        }
                        rows[0]["Results"] = results;
                        rows[0]["ResultsPosition"] = "answersheet_history";
                    }
                }
                else
                {
                    string results = DBUtil.DB2Value(stu["Results"], "").ToString();
                    if (string.IsNullOrEmpty(results))
                    {
                        results = FindResultsFromFile(paperID, studentID, Convert.ToDateTime(stu["DateSubmitted"]));
                        NatureLogger.Log(LEVEL.WARNING, "Load_EXAMDATA_STUDENTS.FindResultsFromFile3", "Name:" + studentID + ",results:" + results);
                    }
                    // A student seen only in history gets a new row marked answersheet_history,
                    // which later rows from answersheet_delete can still beat.
                    EXAMDATA_STUDENTS.Rows.Add(
                        paperID,
                        studentID,
                        0,
                        0,
                        0,
                        Convert.ToDateTime(stu["DateSubmitted"]),
                        score,
                        0,
                        results,
                        "answersheet_history");
                }
            }

            foreach (DataRow stu in students3.Rows)
            {
                string studentID = Convert.ToString(stu["studentID"]);
                double score = Convert.ToDouble(stu["score"]);
                DataRow[] rows = EXAMDATA_STUDENTS.Select("UserName='" + studentID + "'");
                if (rows.Length > 0)
                {
                    double maxScore = Convert.ToDouble(rows[0]["maxscore"]);
                    if (maxScore < score)
                    {
                        rows[0]["MaxScore"] = score;
                        rows[0]["DateSubmitted"] = Convert.ToDateTime(stu["DateSubmitted"]);
                        string results = DBUtil.DB2Value(stu["Results"], "").ToString();
                        if (string.IsNullOrEmpty(results))
                        {
                            results = FindResultsFromFile(paperID, studentID, Convert.ToDateTime(rows[0]["DateSubmitted"]));
                            NatureLogger.Log(LEVEL.WARNING, "Load_EXAMDATA_STUDENTS.FindResultsFromFile3", "Name:" + studentID + ",results:" + results);
                        }
                        rows[0]["Results"] = results;
                        rows[0]["ResultsPosition"] = "answersheet_delete";
                    }
                }
                else
                {
                    string results = DBUtil.DB2Value(stu["Results"], "").ToString();
                    if (string.IsNullOrEmpty(results))
                    {
                        results = FindResultsFromFile(paperID, studentID, Convert.ToDateTime(stu["DateSubmitted"]));
                        NatureLogger.Log(LEVEL.WARNING, "Load_EXAMDATA_STUDENTS.FindResultsFromFile3", "Name:" + studentID + ",results:" + results);
                    }
                    EXAMDATA_STUDENTS.Rows.Add(
                        paperID,
                        studentID,
                        0,
                        0,
                        0,
                        Convert.ToDateTime(stu["DateSubmitted"]),
                        score,
                        0,
                        results,
                        "answersheet_delete");
                }
            }

            // DateTime.MaxValue means no absolute expiry; the entry stays while it is read at
            // least every 120 minutes.
            HttpRuntime.Cache.Insert(key, EXAMDATA_STUDENTS, null, DateTime.MaxValue,  TimeSpan.FromMinutes(120));

            return HttpRuntime.Cache.Get(key) as DataTable;
        }
        else
        {
            return HttpRuntime.Cache.Get(key) as DataTable;
        }
    }

    /// <summary>
    /// Loads and decompresses a saved results file for one attempt. It first tries
    /// &lt;paperID&gt;_&lt;user&gt;_&lt;yyyyMMddHHmmss&gt;.gresults, then
    /// &lt;paperID&gt;_&lt;user&gt;.gresults, with each '|' in the user name replaced by '_'.
    /// Example: paper 15 and user a|b try 15_a_b_&lt;time&gt;.gresults first. It returns "" when
    /// neither file exists; read or decompress errors are logged and rethrown.
    /// </summary>
    private string FindResultsFromFile(int paperID,string userName,DateTime dateSubmitted)
    {
        try
        {
            string results = string.Empty;
            string path = BLLUtil.GetAnswersDataPath();
            string ResultsFile = Path.Combine(path, paperID + "_" + userName.Replace('|', '_') + "_" + dateSubmitted.ToString("yyyyMMddHHmmss") + ".gresults");
            if (!File.Exists(ResultsFile))
            {
                ResultsFile = Path.Combine(path, paperID + "_" + userName.Replace('|', '_') + ".gresults");
            }
            if (File.Exists(ResultsFile))
            {
                byte[] resultsBuffer = FileUtil.ReadFile(ResultsFile);
                results = Util.UnCompress(resultsBuffer);
                NatureLogger.Log(LEVEL.ERROR, "FindResultsFromFile", "找到文件。" + ResultsFile);
            }
            else
            {
                NatureLogger.Log(LEVEL.ERROR, "FindResultsFromFile", "无法从Data目录恢复Results，找不到:" + ResultsFile);
            }
            if (string.IsNullOrEmpty(results))
            {
                NatureLogger.Log(LEVEL.ERROR, "FindResultsFromFile", "未找到Results，paperID" + paperID + ",userName:" + userName);
            }
            return results;
        }
        catch(Exception ex)
        {
            NatureLogger.Log(LEVEL.ERROR, "FindResultsFromFile", "PaperID:" + paperID + ",userName:" + userName + ",submitted:" + dateSubmitted.ToString()+"" + ex.Message + ex.StackTrace);
            throw ex;
        }
    }

    /// <summary>
    /// Builds a PAPER from paper_delete and caches it for 30 minutes (sliding) under
    /// Paper_&lt;paperID&gt;. A paper that is not found returns null and is not cached, so each
    /// later call queries again.
    /// </summary>
    private PAPER GetPAPER_DELETE(int paperID)
    {
        String key = "Paper_" + paperID;
        if (HttpRuntime.Cache.Get(key) == null)
        {
            IDBHelper db = DBUtil.GetInstance();
            bool handleString = true;
            string sqlPaper = "select paperID,Dateused,Name,Pwd,DESCRIPTION,Lastupdated,Created,CreateID,sn,Problems,HideFlag,score,passingscore from paper_delete where paperid=@paperid";
            using (IDataReader reader = db.ExecuteReader(sqlPaper, db.MakeInParam("paperid", paperID)))
            {
                if (reader.Read())
                {
                    PAPER p = new PAPER();
                    p.PaperID = paperID;
                    p.DateUsed = DBUtil.DBDateTime2Null(reader["DATEUSED"]);
                    p.Name = (DBUtil.DB2Value(reader["NAME"], "")).ToString();
                    p.Description = (DBUtil.DB2Value(reader["DESCRIPTION"], "")).ToString();
                    p.Pwd = (DBUtil.DB2Value(reader["PWD"], "")).ToString();
                    p.LastUpdated = Convert.ToDateTime(reader["LASTUPDATED"]);
                    p.Created = DBUtil.DBDateTime2Null(reader["Created"]);
                    p.CreateID = Convert.ToInt32(DBUtil.DB2Value(reader["CreateID"], 0));
                    p.HideFlag = Convert.ToInt32(DBUtil.DB2Value(reader["HideFlag"], 0));
                    p.SN = (DBUtil.DB2Value(reader["SN"], "")).ToString();
                    p.Problems = (DBUtil.DB2Value(reader["Problems"], "")).ToString();
                    // Empty Problems text is filled from <paperID>.gpaper in the paper data folder
                    // when that file exists.
                    if (handleString && string.IsNullOrEmpty(p.Problems))
                    {
                        string path = BLLUtil.GetPaperDataPath();
                        string PaperFile = Path.Combine(path, paperID + ".gpaper");
                        if (File.Exists(PaperFile))
                        {
                            byte[] paperBuffer = FileUtil.ReadFile(PaperFile);
                            string paperStr = Util.UnCompress(paperBuffer);
                            p.Problems = paperStr;
                        }
                    }
                    p.TotalScore = Convert.ToDecimal(DBUtil.DB2Value(reader["score"], 0));
                    p.PassingScore = Convert.ToDecimal(DBUtil.DB2Value(reader["PassingScore"], 0));

                    reader.Close();
                    reader.Dispose();
                    HttpRuntime.Cache.Insert(key, p, null, DateTime.MaxValue, TimeSpan.FromMinutes(30));
                    return p;
                }
                else
                {
                    reader.Close();
                    reader.Dispose();
                }
            }
            return null;
        }
        else
        {
            return HttpRuntime.Cache.Get(key) as PAPER;
        }
    }

    /// <summary>
    /// Writes JSON listing papers whose exam data still needs uploading, with test window, mode and
    /// full score. Live papers come first, then deleted papers that no longer exist in paper.
    /// </summary>
    private void GetPaperList()
    {
        //本机编号
        var customerNumber = ConfigManager.GetConfig("CustomerNumber");
        IDBHelper db = DBUtil.GetInstance();
        string sqlDelete = "delete from paperAnalyseuploadrecord where papersn =''";
        // Upload records with an empty paper SN are removed, so those papers count as never
        // uploaded and show up again in the list.
        db.ExecuteNonQuery(sqlDelete);
        DataTable paperTable = new DataTable();
        // Live papers are limited to the first 2000 by ID that have submissions in answersheet or
        // answersheet_delete, no upload record, and no TestSetting with a negative mode.
        string sqlTest = @"select top 2000 p.paperid,p.papersn,p.TotalScore,p.PassingScore,(select count(*) from answersheet where paperid=p.paperid ) as AnswerCount
                       ,(select count(*) from answersheet_history where paperid = p.paperid ) as HistoryCount
                       ,(select count(*) from testresults where paperid = p.paperid ) as ResultsCount
                       ,(select max(datesubmitted) from (select datesubmitted from  answersheet where paperid=p.paperid  union select datesubmitted from answersheet_delete where paperid=p.paperid) as D) as LastUpdated
                       , par.LastUploadTime
                        from paper p left join PaperAnalyseUploadRecord par on par.paperid = p.paperid
                        where par.LastUploadTime is null and (p.paperid in (select paperid from answersheet) or p.paperid in (select paperid from answersheet_delete))
                        and p.paperid not in (select paperid from testsetting where testmode<0)
                        order by p.paperid";
        db.Fill(paperTable, sqlTest);
        List<JsonObject> papers = new List<JsonObject>();
        foreach (DataRow row in paperTable.Rows)
        {
            bool needUploaded = true;
            // The query already keeps only rows with a null LastUploadTime, so each live row
            // returned here is listed.
            if (!System.DBNull.Value.Equals(row["LastUploadTime"]))
            {
                DateTime lastUpdateTime = Convert.ToDateTime(row["LastUpdated"]);
                if (lastUpdateTime < Convert.ToDateTime(row["LastUploadTime"]))
                {
                    needUploaded = false;
                }
            }
            if (needUploaded)
            {
                int paperid = Convert.ToInt32(row["paperID"]);
                string papersn = Convert.ToString(DBUtil.DB2Value(row["papersn"], ""));
                JsonObject json = new JsonObject();
                json.setAttribute("paperid", paperid);
                json.setAttribute("sn", papersn);
                json.setAttribute("customernumber", customerNumber);
                List<TestArrange> tmpArrangeList = TestArrangeManager.GetTestArranges(paperid);
                DateTime testBeginTime = DateTime.Now;
                DateTime testEndTime = DateTime.Now;
                // The test window runs from the earliest TestBeginTime to the latest TestEndTime
                // over all arrangements; a paper with no arrangements uses the current time for
                // both.
                if (tmpArrangeList.Count > 0)
                {
                    testBeginTime = tmpArrangeList[0].TestBeginTime;
                    testEndTime = tmpArrangeList[0].TestEndTime;
                }
                foreach (TestArrange ta in tmpArrangeList)
                {
                    if (testBeginTime > ta.TestBeginTime)
                    {
                        testBeginTime = ta.TestBeginTime;
                    }
                    if (testEndTime < ta.TestEndTime)
                    {
                        testEndTime = ta.TestEndTime;
                    }
                }
                json.setAttribute("testbegintime", testBeginTime.ToString("yyyy-MM-dd HH:mm:ss"));
                json.setAttribute("testendtime", testEndTime.ToString("yyyy-MM-dd HH:mm:ss"));
                TestSetting setting = CacheManager.GetCache_TestSetting(paperid);

                json.setAttribute("testmode", setting != null ? setting.TestMode : 0);
                json.setAttribute("fullscore", Convert.ToDouble(row["TotalScore"]));
                papers.Add(json);
            }
        }
        // Deleted papers are included whether or not they have an upload record. Each one needs
        // submissions, which makes LastUpdated non-null for the conversion below.
        sqlTest = @"select p.paperid,p.sn,p.TotalScore,p.PassingScore,p.hideflag,(select count(*) from answersheet where paperid=p.paperid ) as AnswerCount
,(select count(*) from answersheet_history where paperid = p.paperid ) as HistoryCount
,(select count(*) from testresults where paperid = p.paperid ) as ResultsCount
,(select max(datesubmitted) from(select datesubmitted from answersheet where paperid = p.paperid  union select datesubmitted from answersheet_delete where paperid = p.paperid) as D) as LastUpdated
, par.LastUploadTime from paper_delete p left join PaperAnalyseUploadRecord par on par.paperid = p.paperid
 where  ( p.paperid in (select paperid from answersheet) or p.paperid in (select paperid from answersheet_delete) )
 and p.paperid not in (select paperid from paper)
 order by p.paperid";
        DataTable paper2Table = new DataTable();
        db.Fill(paper2Table,sqlTest);
        foreach(DataRow row in paper2Table.Rows)
        {
            bool needUploaded = true;
            DateTime lastUpdatetime = Convert.ToDateTime(row["LastUpdated"]);
            if (!System.DBNull.Value.Equals(row["LastUploadTime"]))
            {
                // A deleted paper is skipped only when its latest submission is strictly earlier
                // than its last upload; an equal time lists it again.
                if (lastUpdatetime < Convert.ToDateTime(row["LastUploadTime"]))
                {
                    needUploaded = false;
                }
            }
            if (needUploaded)
            {
                int paperid = Convert.ToInt32(row["paperID"]);
                string papersn = Convert.ToString(DBUtil.DB2Value(row["SN"], ""));
                JsonObject json = new JsonObject();
                json.setAttribute("paperid", paperid);
                json.setAttribute("sn", papersn);
                json.setAttribute("customernumber", customerNumber);
                // Deleted papers have no arrangements here, so both window ends use the latest
                // submission time.
                json.setAttribute("testbegintime", lastUpdatetime.ToString("yyyy-MM-dd HH:mm:ss"));
                json.setAttribute("testendtime", lastUpdatetime.ToString("yyyy-MM-dd HH:mm:ss"));


                int testMode = 0;
                // Mode is 1 for a hidden deleted paper and 0 otherwise.
                if (Convert.ToInt32(row["hideflag"])==1)
                {
                    testMode = 1;
                }
                json.setAttribute("testmode", testMode);
                json.setAttribute("fullscore", Convert.ToDouble(row["TotalScore"]));
                papers.Add(json);
            }
        }
        JsonObject retJson = new JsonObject();
        retJson.setAttribute("success", true);
        retJson.setAttribute("data", papers);
        Response.Write(retJson.ToString());
    }

    /// <summary>
    /// Refreshes features for each course with Locked at most 1 and CreateID 0 whose code contains
    /// four characters from A-Z or 0-9 followed by a non-digit anywhere in the string. Example:
    /// "0007X" qualifies, while "00071234" and a bare "1234" do not.
    /// </summary>
    private void RefreshAllFeatures()
    {
        List<COURSE> courses = COURSEManager.GetAllCourses();
        foreach(COURSE c in courses)
        {
            if (c.Locked <= 1 && c.CreateID == 0)
            {
                bool recommend = System.Text.RegularExpressions.Regex.IsMatch(c.CourseCode,"[A-Z0-9]{4}[^0-9]");
                if (recommend)
                {
                    RefreshFeatures(c.CourseCode);
                }
                
            }
        }
    }

    /// <summary>
    /// Fetches per-problem feature values for one course code from the sync server and replaces
    /// that code's Cloud_ProblemFeatures rows. It then copies feature3 and feature4 into
    /// problemsfeatures rows with featureid 3 and 4, matching on problem hash and course code.
    /// </summary>
    private void RefreshFeatures(string coursecode)
    {
        var syncUrl = ConfigManager.GetConfig("SyncDataServerUrl");
        var requestPath = syncUrl + "/plugin/banks/bankserver.aspx";
        if (string.IsNullOrEmpty(coursecode))
        {
            coursecode = "0007湘科技5版医技三基";
        }
        Dictionary<string, string> para = new Dictionary<string, string>();
        para.Add("action", "GetFeatures");
        para.Add("coursecode",coursecode);
        
        // The last argument is the timeout passed to HttpUtil.Post for this long request.
        String resultMsg = Nature.Common.HttpUtil.Post(requestPath, para,600000);

        NatureLogger.Log(LEVEL.ERROR, "RefreshFeatures", "result" + resultMsg);
        // A reply that is not a JSON object, or that has no data array, leads to a
        // NullReferenceException on the count below.
        JsonObject jsonResult = JsonTextParser.ParseText(resultMsg) as JsonObject;
        JsonArray array = jsonResult.getAttribute("data") as JsonArray;
        Response.Write("查询到数据" + array.Items.Count+"条！<br>");
        
        //先删除临时表
        IDBHelper db = DBUtil.GetInstance();
        // Old rows for this code are deleted before the bulk copy, so the table holds only the
        // latest download for it.
        string sqldel = "delete from Cloud_ProblemFeatures where coursecode=@coursecode";
        db.ExecuteNonQuery(sqldel, db.MakeInParam("coursecode", coursecode));
        
        
        //把题干特征保存到临时数据表
        DataTable tempTable = new DataTable();
        tempTable.Columns.Add("coursecode", typeof(string));
        tempTable.Columns.Add("problemhash", typeof(string));
        tempTable.Columns.Add("problemid", typeof(int));
        tempTable.Columns.Add("TotalUserCount", typeof(int));
        tempTable.Columns.Add("feature3", typeof(double));
        tempTable.Columns.Add("feature4", typeof(double));
        foreach (var item in array.Items)
        {
            var courseItem = item as JsonObject;
            var problemhash = courseItem.getAttribute("problemhash").ToString();
            int problemid = 0;
            int totalusercount = Convert.ToInt32(courseItem.getAttribute("TotalUserCount"));
            //题干特征
            double feature3 = Math.Round(Convert.ToDouble(courseItem.getAttribute("feature3")), 3);
            if (feature3 == 1)
            {
                feature3 = 0.99;
            }
            //选项特征
            double feature4 = Math.Round(Convert.ToDouble(courseItem.getAttribute("feature4")), 3);

            // Only the first item for each problem hash is kept; later duplicates are skipped.
            DataRow[] rows = tempTable.Select("coursecode='" + coursecode + "' and problemhash='" + problemhash + "'");
            if (rows.Length > 0)
            {
                //找到得是问题
                continue;
            }
            tempTable.Rows.Add(coursecode, problemhash, problemid, totalusercount, feature3, feature4);
        }
        // The bulk copy result is ignored, so the updates below run even if no rows were inserted.
        RunBulkCopy(tempTable, "Cloud_ProblemFeatures");
        Response.Write("处理"+coursecode+"。复制成功" + tempTable.Rows.Count + "条！<br>");
        //更新题目特征表
        string sql = "update problemsfeatures set value=cpf.feature3 " +
                    "from problemsfeatures pf inner join problem p on pf.problemid=p.problemid inner join course c on p.courseid=c.courseid  " +
                    "inner join Cloud_ProblemFeatures cpf on cpf.problemhash=p.problemhash and cpf.coursecode=c.coursecode  " +
                    "where  pf.featureid=3 and c.coursecode=@coursecode ";
        db.ExecuteNonQuery(sql, db.MakeInParam("coursecode", coursecode));
        sql = "update problemsfeatures set value=cpf.feature4 " +
                    "from problemsfeatures pf inner join problem p on pf.problemid=p.problemid inner join course c on p.courseid=c.courseid  " +
                    "inner join Cloud_ProblemFeatures cpf on cpf.problemhash=p.problemhash and cpf.coursecode=c.coursecode  " +
                    "where  pf.featureid=4 and c.coursecode=@coursecode ";
        db.ExecuteNonQuery(sql, db.MakeInParam("coursecode", coursecode));


    }

    /// <summary>
    /// Like RefreshFeatures, but the data is pushed in form field "data" as Base64 UTF-8 JSON
    /// holding coursecode and a data array. It also back-fills problemid in Cloud_ProblemFeatures
    /// for every course code. The response holds the progress text followed by a JSON success
    /// object, or a JSON failure with the message.
    /// </summary>
    private void SaveFeatures()
    {
        try
        {
            var form = Util.DecodeBase64("utf-8", Request.Form["data"]);
            JsonObject jsonData = JsonTextParser.ParseText(form) as JsonObject;
            //解包
            var coursecode = jsonData.getAttribute("coursecode").ToString();
            JsonArray array = jsonData.getAttribute("data") as JsonArray;
            Response.Write("查询到数据" + array.Items.Count + "条！<br>");
            //清空表
            IDBHelper db = DBUtil.GetInstance();

            var sqldel = "delete from Cloud_ProblemFeatures where coursecode=@coursecode";
            db.ExecuteNonQuery(sqldel, db.MakeInParam("coursecode", coursecode));


            //把题干特征保存到临时数据表
            DataTable tempTable = new DataTable();
            tempTable.Columns.Add("coursecode", typeof(string));
            tempTable.Columns.Add("problemhash", typeof(string));
            tempTable.Columns.Add("problemid", typeof(int));
            tempTable.Columns.Add("TotalUserCount", typeof(int));
            tempTable.Columns.Add("feature3", typeof(double));
            tempTable.Columns.Add("feature4", typeof(double));
            foreach (var item in array.Items)
            {
                var courseItem = item as JsonObject;
                var problemhash = courseItem.getAttribute("problemhash").ToString();
                int problemid = 0;
                int totalusercount = Convert.ToInt32(courseItem.getAttribute("TotalUserCount"));
                //题干特征
                double feature3 = Math.Round(Convert.ToDouble(courseItem.getAttribute("feature3")), 3);
                // Same rounding rule as RefreshFeatures: three places, and exactly 1 becomes 0.99.
                if (feature3 == 1)
                {
                    feature3 = 0.99;
                }
                //选项特征
                double feature4 = Math.Round(Convert.ToDouble(courseItem.getAttribute("feature4")), 3);

                DataRow[] rows = tempTable.Select("coursecode='" + coursecode + "' and problemhash='" + problemhash + "'");
                if (rows.Length > 0)
                {
                    //找到得是问题
                    continue;
                }
                tempTable.Rows.Add(coursecode, problemhash, problemid, totalusercount, feature3, feature4);
            }
            RunBulkCopy(tempTable, "Cloud_ProblemFeatures");
            Response.Write("复制成功" + tempTable.Rows.Count + "条！<br>");
            //更新题目特征表
            string sql = "update problemsfeatures set value=cpf.feature3 " +
                        "from problemsfeatures pf inner join problem p on pf.problemid=p.problemid inner join course c on p.courseid=c.courseid  " +
                        "inner join Cloud_ProblemFeatures cpf on cpf.problemhash=p.problemhash and cpf.coursecode=c.coursecode  " +
                        "where  pf.featureid=3 and c.coursecode=@coursecode ";
            db.ExecuteNonQuery(sql, db.MakeInParam("coursecode", coursecode));
            sql = "update problemsfeatures set value=cpf.feature4 " +
                        "from problemsfeatures pf inner join problem p on pf.problemid=p.problemid inner join course c on p.courseid=c.courseid  " +
                        "inner join Cloud_ProblemFeatures cpf on cpf.problemhash=p.problemhash and cpf.coursecode=c.coursecode  " +
                        "where  pf.featureid=4 and c.coursecode=@coursecode ";
            db.ExecuteNonQuery(sql, db.MakeInParam("coursecode", coursecode));
            //更新新课程的数据
            string uz_sql = @"update cloud_problemfeatures  set problemid = p.problemid
                            from cloud_problemfeatures cpf   inner join problem p  on p.problemhash = cpf.problemhash
                            inner join course c on c.courseid = p.courseid where c.coursecode = cpf.coursecode ";
            db.ExecuteNonQuery(uz_sql);
            
            JsonObject respJson = new JsonObject();
            respJson.setAttribute("success", true);
            Response.Write(respJson.ToString());
        }
        catch(Exception ex)
        {
            JsonObject respJson = new JsonObject();
            respJson.setAttribute("success", false);
            respJson.setAttribute("msg",ex.Message);
            NatureLogger.Log(LEVEL.ERROR, "SaveFeatures", ex.Message+ex.StackTrace);
            Response.Write(respJson.ToString());
        }
    }

    /// <summary>
    /// Streams the DataTable into targetTableName over the helper's connection. With no column
    /// mappings, SqlBulkCopy matches columns by position, so the DataTable's column order must
    /// match the destination table's. Errors are logged and reported only as false.
    /// </summary>
    private bool RunBulkCopy(DataTable table,string targetTableName)
    {
        IDBHelper db = DBUtil.GetInstance();
        try
        {
            using (var bulkCopy = new SqlBulkCopy(db.GetDbConnection() as SqlConnection))
            {
                bulkCopy.DestinationTableName = targetTableName;
                bulkCopy.WriteToServer(table);
                bulkCopy.Close();
                db.Close();
            }
            return true;
        }
        catch(Exception ex)
        {
            NatureLogger.Log(LEVEL.ERROR, "批量插入错误！", ex.Message + ex.StackTrace);
            return false;
        }
    }

    private void FixTestResults()
    {
        
    }

    /// <summary>
    /// Uploads every paper that GetPaperList would list, using the same two queries: up to 2000
    /// live papers with no upload record, then deleted papers with submissions newer than their
    /// last upload. A failure on one paper is reported and logged, and the loop goes on. Each
    /// success writes an upload record, so a later run skips that paper.
    /// </summary>
    private void UploadExamData()
    {
        string sqlTest = @"select top 2000 p.paperid,p.sn,p.TotalScore,p.PassingScore,(select count(*) from answersheet where paperid=p.paperid ) as AnswerCount
,(select count(*) from answersheet_history where paperid = p.paperid ) as HistoryCount
,(select count(*) from testresults where paperid = p.paperid ) as ResultsCount
,(select max(datesubmitted) from (select datesubmitted from  answersheet where paperid=p.paperid  union select datesubmitted from answersheet_delete where paperid=p.paperid) as D) as LastUpdated
, par.LastUploadTime from paper p left join PaperAnalyseUploadRecord par on par.paperid = p.paperid
 where par.LastUploadTime is null and (p.paperid in (select paperid from answersheet) or p.paperid in (select paperid from answersheet_delete))
 and p.paperid not in (select paperid from testsetting where testmode<0)
 order by p.paperid";
        IDBHelper db = DBUtil.GetInstance();
        DataTable paperTable = new DataTable();
        db.Fill(paperTable, sqlTest);
        foreach (DataRow row in paperTable.Rows)
        {
            bool needUploaded = true;
            if (!System.DBNull.Value.Equals(row["LastUploadTime"]))
            {
                DateTime lastUpdateTime = Convert.ToDateTime(row["LastUpdated"]);
                if (lastUpdateTime < Convert.ToDateTime(row["LastUploadTime"]))
                {
                    needUploaded = false;
                }
            }
            if (needUploaded)
            {
                int paperID = Convert.ToInt32(row["paperID"]);
                string papersn = Convert.ToString(DBUtil.DB2Value(row["SN"], ""));
                try
                {
                    UploadPaperAnalyseDataToBankServer(paperID, papersn);
                }
                catch (Exception ex)
                {
                    Response.Write("上传数据时异常,paperID" + paperID + ",message:"+ex.Message+"<br>");
                    NatureLogger.Log(LEVEL.ERROR, "UploadExamData.UploadPaperAnalyseDataToBankServer", "上传数据时异常！paperID:" + paperID + ex.Message+ex.StackTrace);
                }
            }
        }

         
        sqlTest = @"select p.paperid,p.sn,p.TotalScore,p.PassingScore,(select count(*) from answersheet where paperid=p.paperid ) as AnswerCount
,(select count(*) from answersheet_history where paperid = p.paperid ) as HistoryCount
,(select count(*) from testresults where paperid = p.paperid ) as ResultsCount
,(select max(datesubmitted) from(select datesubmitted from answersheet where paperid = p.paperid  union select datesubmitted from answersheet_delete where paperid = p.paperid) as D) as LastUpdated
, par.LastUploadTime from paper_delete p left join PaperAnalyseUploadRecord par on par.paperid = p.paperid
 where  ( p.paperid in (select paperid from answersheet) or p.paperid in (select paperid from answersheet_delete) )
 and p.paperid not in (select paperid from paper)
 order by p.paperid";
        DataTable paper2Table = new DataTable();
        db.Fill(paper2Table,sqlTest);
        foreach(DataRow row in paper2Table.Rows)
        {
            bool needUploaded = true;
            if (!System.DBNull.Value.Equals(row["LastUploadTime"]))
            {
                DateTime lastUpdatetime = Convert.ToDateTime(row["LastUpdated"]);
                if (lastUpdatetime < Convert.ToDateTime(row["LastUploadTime"]))
                {
                    needUploaded = false;
                }
            }
            if (needUploaded)
            {
                int paperID = Convert.ToInt32(row["paperID"]);
                string papersn = Convert.ToString(DBUtil.DB2Value(row["SN"], ""));
                try
                {
                    UploadPaperAnalyseDataToBankServer(paperID, papersn);
                }
                catch (Exception ex)
                {
                    Response.Write("上传数据时异常,paperID" + paperID + ",message:" + ex.Message + "<br>");
                    NatureLogger.Log(LEVEL.ERROR, "UploadExamData.UploadPaperAnalyseDataToBankServer", "上传数据时异常！paperID:" + paperID + ex.Message + ex.StackTrace);
                }
            }
        }
        
    }

    /// <summary>
    /// 把试卷的分析数据上传到Bankserver服务器中。数据包括EXAMDATA_PAPERS、EXAMDATA_STUDENTS、EXAMDATA_RESULTS
    /// </summary>
    /// <param name="paperID"></param>
    /// <param name="paperSN"></param>
    private void UploadPaperAnalyseDataToBankServer(int paperID, string paperSN)
    {
        // Builds and posts the full analysis for one paper. It merges each student's best score
        // from the three answer tables and finds that attempt's results XML. It turns the XML into
        // per-problem rows, posting them every 10 students. Then it posts the student list and the
        // paper summary, and writes an upload record only when the server reports success.
        IDBHelper db = DBUtil.GetInstance();
        PAPER paper = PaperManager.GetPaper(paperID);
        // FullScore starts at 100 when the paper cannot be loaded. It can be replaced again by
        // paper_delete's totalScore below.
        decimal FullScore = new decimal(100);
        if (paper != null)
        {
            FullScore = paper.TotalScore;
        }

        string sqlStu = "select * from answersheet  where paperid=@paperID ";
        DataTable students = new DataTable();
        db.Fill(students, sqlStu,db.MakeInParam("paperID", paperID));

        //读取答卷历史中的最高分答卷
        string sqlStu2 = "select * from answersheet_history where paperid=@paperID ";
        DataTable students2 = new DataTable();
        db.Fill(students2, sqlStu2,db.MakeInParam("paperID", paperID));
        //读取答卷废弃中的最高分答卷
        string sqlStu3 = "select * from answersheet_delete where paperid=@paperID ";
        DataTable students3 = new DataTable();
        db.Fill(students3, sqlStu3,db.MakeInParam("paperID", paperID));

        #region  获取结果集
        TestSetting setting = CacheManager.GetCache_TestSetting(paperID);
        Dictionary<int, ProblemCache> PaperProblems = null;
        int testMode = 0;
        if (setting != null)
        {
            testMode = setting.TestMode;
            // Mode 0 uses one shared problem map, a negative mode returns without uploading, and a
            // positive mode loads a map per student inside the loop.
            if (setting.TestMode == 0)
            {
                PaperProblems = CacheManager.GetCache_PaperProblems(paperID);
            }
            else if(testMode < 0)
            {
                return;
            }
        }
        else
        {
            //隐藏结果或已经完成的
            string sqlTest = "select paperID,sn,Problems,HideFlag,totalScore from paper_delete where paperid=@paperid";
            using (IDataReader reader = db.ExecuteReader(sqlTest, db.MakeInParam("paperid", paperID)))
            {
                if (reader.Read())
                {
                    int hideFlag = Convert.ToInt32(reader["hideflag"]);
                    FullScore = Convert.ToDecimal(DBUtil.DB2Value(reader["totalScore"], 0));
                    // A hidden deleted paper is switched to mode 2, so each student's own problem
                    // map is used.
                    if (hideFlag == 1)
                    {
                        testMode = 2;
                    }
                    else
                    {
                        string paperStr = (DBUtil.DB2Value(reader["problems"], "")).ToString();
                        if (string.IsNullOrEmpty(paperStr))
                        {
                            paperStr = "";
                            string path = BLLUtil.GetPaperDataPath();
                            string PaperFile = Path.Combine(path, paperID + ".gpaper");
                            if (File.Exists(PaperFile))
                            {
                                byte[] paperBuffer = FileUtil.ReadFile(PaperFile);
                                paperStr = Util.UnCompress(paperBuffer);
                                NatureLogger.Log(LEVEL.ERROR, "UploadPaperAnalyseDataToBankServer", "从Data中恢复被删除的试卷。paperID:" + paperID + "");
                            }
                        }
                        if (!string.IsNullOrEmpty(paperStr))
                        {
                            PaperProblems = TestController.LoadPaper(paperID, paperStr);
                        }
                    }
                    reader.Close();
                    reader.Dispose();
                }
                else
                {
                    reader.Close();
                    reader.Dispose();
                }
            }
        }


        #endregion 获取结果集


        //上传ExamData
        string FromCustomerNumber = ConfigManager.GetConfig("CustomerNumber");
        //准备考试数据
        DataTable EXAMDATA_STUDENTS = new DataTable();
        EXAMDATA_STUDENTS.Columns.Add("PaperID", typeof(string));
        EXAMDATA_STUDENTS.Columns.Add("PaperSN", typeof(string));
        EXAMDATA_STUDENTS.Columns.Add("FromCustomerNumber", typeof(string));
        EXAMDATA_STUDENTS.Columns.Add("UserName", typeof(string));
        EXAMDATA_STUDENTS.Columns.Add("FinishedProblems", typeof(int));
        EXAMDATA_STUDENTS.Columns.Add("TotalProblems", typeof(int));
        EXAMDATA_STUDENTS.Columns.Add("TimeSpell", typeof(int));
        EXAMDATA_STUDENTS.Columns.Add("CommitTime", typeof(DateTime));
        EXAMDATA_STUDENTS.Columns.Add("MaxScore", typeof(double));
        EXAMDATA_STUDENTS.Columns.Add("RankRate", typeof(double));
        //准备存储cache的数据表
        DataTable problemTable = new DataTable();
        problemTable.Columns.Add("ProblemID", typeof(int));
        problemTable.Columns.Add("sn", typeof(string));
        problemTable.Columns.Add("hash", typeof(string));
        problemTable.Columns.Add("CourseID", typeof(string));

        #region 
        // Same best-score merge as Load_EXAMDATA_STUDENTS: a later row replaces an earlier one
        // only with a strictly higher score, and only CommitTime and MaxScore are tracked here.
        foreach (DataRow stu in students.Rows)
        {
            string studentID = Convert.ToString(stu["studentID"]);
            DateTime dateSubmitted = Convert.ToDateTime(stu["DateSubmitted"]);
            double score = Convert.ToDouble(stu["score"]);
            EXAMDATA_STUDENTS.Rows.Add(
                paperID,
                paperSN,
                FromCustomerNumber,
                studentID,
                0,
                0,
                0,
                dateSubmitted,
                score,
                0
                );
        }
        #endregion
        #region
        foreach (DataRow stu in students2.Rows)
        {
            string studentID = Convert.ToString(stu["studentID"]);
            double score = Convert.ToDouble(stu["score"]);

            DataRow[] rows = EXAMDATA_STUDENTS.Select("UserName='" + studentID + "'");
            if (rows.Length > 0)
            {
                double maxScore = Convert.ToDouble(rows[0]["maxscore"]);
                if (maxScore < score)
                {

                    rows[0]["MaxScore"] = score;
                    rows[0]["CommitTime"] = Convert.ToDateTime(stu["DateSubmitted"]);
                }
            }
            else
            {
                EXAMDATA_STUDENTS.Rows.Add(
                    paperID,
                    paperSN,
                    FromCustomerNumber,
                    studentID,
                    0,
                    0,
                    0,
                    Convert.ToDateTime(stu["DateSubmitted"]),
                    score,
                    0
                    );
            }
        }
        #endregion
        #region
        foreach (DataRow stu in students3.Rows)
        {
            string studentID = Convert.ToString(stu["studentID"]);
            double score = Convert.ToDouble(stu["score"]);
            DataRow[] rows = EXAMDATA_STUDENTS.Select("UserName='" + studentID + "'");
            if (rows.Length > 0)
            {
                double maxScore = Convert.ToDouble(rows[0]["maxscore"]);
                if (maxScore < score)
                {
                    rows[0]["MaxScore"] = score;
                    rows[0]["CommitTime"] = Convert.ToDateTime(stu["DateSubmitted"]);
                }
            }
            else
            {
                EXAMDATA_STUDENTS.Rows.Add(
                    paperID,
                    paperSN,
                    FromCustomerNumber,
                    studentID,
                    0,
                    0,
                    0,
                    Convert.ToDateTime(stu["DateSubmitted"]),
                    score,
                    0
                    );
            }
        }
        #endregion 
        int totalstudentProblemCount = 0;
        #region
        List<TestStudent> studentsInPaper = TestPaperStudents.LoadTestStudentsByPaperID(paperID);
        //准备试卷基本信息
        DataTable EXAMDATA_RESULTS = new DataTable();
        EXAMDATA_RESULTS.Columns.Add("PaperSN", typeof(string));
        EXAMDATA_RESULTS.Columns.Add("UserName", typeof(string));
        EXAMDATA_RESULTS.Columns.Add("ProblemSN", typeof(string));
        EXAMDATA_RESULTS.Columns.Add("ProblemHash", typeof(string));
        EXAMDATA_RESULTS.Columns.Add("BasicType", typeof(int));
        EXAMDATA_RESULTS.Columns.Add("CourseSN", typeof(string));
        EXAMDATA_RESULTS.Columns.Add("CourseCode", typeof(string));
        EXAMDATA_RESULTS.Columns.Add("FullScore", typeof(double));
        EXAMDATA_RESULTS.Columns.Add("GetScore", typeof(double));

        // Result rows are posted every 10 students, counted by curstudentIndex.
        int commitSize = 10;
        int curstudentIndex = 0;
        foreach (DataRow stu in EXAMDATA_STUDENTS.Rows)
        {
            curstudentIndex++;
            String userName = Convert.ToString(stu["UserName"]);
            
            #region 获取问题列表
            // Per-student modes reset the map first, so a student whose user ID or cache lookup
            // fails falls back to the XML rebuild instead of reusing the previous student's map.
            if (testMode > 0)
            {
                PaperProblems = null;
                int studentUserID = 0;
                //获取用户编号
                string studentUserIDSql = "select userid from userinfo where name=@name";
                object objStudentUserID = db.ExecuteScalar(studentUserIDSql, db.MakeInParam("name", userName));
                // A missing userinfo row leaves the map null, which is logged as a likely deleted
                // user.
                if (objStudentUserID != null)
                {
                    studentUserID = Convert.ToInt32(objStudentUserID);
                    try
                    {
                        PaperProblems = CacheManager.GetCache_StudentPaperProblems(paperID, studentUserID);
                    }
                    catch(Exception ex)
                    {
                        NatureLogger.Log(LEVEL.ERROR, "UploadPaperAnalyseDataToBankServer", "GetCache_StudentPaperProblems异常！paperID:" + paperID+",userName:"+userName+","+ex.Message);
                    }
                }
                else
                {
                    NatureLogger.Log(LEVEL.ERROR, "UploadPaperAnalyseDataToBankServer", "无法找到学员"+userName+"的userID,疑似已删除用户！");
                }
                
            }
            #endregion 获取问题列表
            #region 修改学生信息
            // TimeSpell, FinishedProblems and TotalProblems come from the paper's student list
            // when the user is in it; otherwise they stay 0.
            TestStudent stu_temp = studentsInPaper.Find(stu_ => stu_.UserName == userName);
            if (stu_temp != null)
            {
                stu["TimeSpell"] = stu_temp.TimeSpell;
                stu["finishedProblems"] = stu_temp.FinishedProblems;
                stu["TotalProblems"] = stu_temp.TotalProblems;
            }
            #endregion 修改学生信息
            double maxScore = Convert.ToDouble(stu["maxScore"]);
            DateTime commitTime = Convert.ToDateTime(stu["CommitTime"]);
            // The results are taken from the first row whose student and score equal the best
            // score, looking in answersheet, then history, then delete.
            DataRow[] foundRowHistories = students.Select("StudentID='" + userName + "' and score=" + maxScore);
            string results = "";
            if (foundRowHistories.Length > 0)
            {
                results = Convert.ToString(DBUtil.DB2Value(foundRowHistories[0]["Results"], ""));
            }
            else
            {
                foundRowHistories = students2.Select("StudentID='" + userName + "' and score=" + maxScore);
                if (foundRowHistories.Length > 0)
                {
                    results = Convert.ToString(DBUtil.DB2Value(foundRowHistories[0]["Results"], ""));
                }
                else
                {
                    foundRowHistories = students3.Select("StudentID='" + userName + "' and score=" + maxScore);
                    if (foundRowHistories.Length > 0)
                    {
                        results = Convert.ToString(DBUtil.DB2Value(foundRowHistories[0]["Results"], ""));
                    }
                }
            }

            if (string.IsNullOrEmpty(results))
            {

                string path = BLLUtil.GetAnswersDataPath();
                // Here the plain <paperID>_<user>.gresults is tried before the timestamped name,
                // and '|' is kept in the user name.
                string ResultsFile = Path.Combine(path, paperID + "_" + userName + ".gresults");
                if (!File.Exists(ResultsFile))
                {
                    ResultsFile = Path.Combine(path, paperID + "_" + userName + "_" + commitTime.ToString("yyyyMMddHHmmss") + ".gresults");
                }
                if (File.Exists(ResultsFile))
                {
                    byte[] resultsBuffer = FileUtil.ReadFile(ResultsFile);
                    results = Util.UnCompress(resultsBuffer);
                    NatureLogger.Log(LEVEL.ERROR, "UploadPaperAnalyseDataToBankServer", "找到文件。");
                }
                else
                {
                    NatureLogger.Log(LEVEL.ERROR, "UploadPaperAnalyseDataToBankServer", "无法从Data目录恢复Results，找不到:" + ResultsFile);
                }
            }
            if (string.IsNullOrEmpty(results))
            {
                NatureLogger.Log(LEVEL.ERROR, "UploadPaperAnalyseDataToBankServer", "未找到Results，paperID" + paperID + ",userName:" + userName);
            }
            if (!string.IsNullOrEmpty(results))
            {
                if (results.StartsWith("{"))
                {
                    NatureLogger.Log(LEVEL.WARNING, "特殊的results:", "paperID" + paperID + ",studentID:" + userName + ",results:" + results);
                    // Results beginning with "{" are skipped. This also skips the batch check for
                    // this student, so a batch due at this index waits for a later one.
                    continue;
                }

                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(results);
                // No problem map means the rows are rebuilt from the PR nodes, with the same
                // fallbacks as in GetTestResults: per-problem queries, "UnknownHash-<id>", and a
                // full score of 1 when the earned score is 0 or less.
                if (PaperProblems == null)
                {
                    //根据results来制造题目列表。
                    //适合一题多培的情况，或者培下去太多题目需要制作的情况，或者旧版本升级。
                    NatureLogger.Log(LEVEL.ERROR, "update.aspx>UploadPaperAnalyseDataToBankServer", "找不到学生的试卷，从Answer中还原题目列表");
                    System.Xml.XmlNodeList prNodes = doc.DocumentElement.SelectNodes("//PR");
                    foreach (System.Xml.XmlNode apprnode in prNodes)
                    {
                        int problemID = Convert.ToInt32(apprnode.Attributes["PID"].Value);
                        if (problemID == 0)
                        {
                            NatureLogger.Log(LEVEL.ERROR, "UploadPaperAnalyseDataToBankServer", "a.ProblemID为0，studentID:" + userName + ",paperID:" + paperID + ",problemID:" + problemID);
                            continue;
                        }
                        string sql = "select sn,hash,courseID,details from problem where problemid=@problemid";
                        int problemType = Convert.ToInt32(apprnode.Attributes["TYPE"].Value);
                        string problemSN = "";
                        string problemHash = "";
                        int courseID = 0;
                        using (IDataReader reader = db.ExecuteReader(sql, db.MakeInParam("problemid", problemID)))
                        {
                            if (reader.Read())
                            {
                                problemSN = Convert.ToString(reader["sn"]);
                                if (!System.DBNull.Value.Equals(reader["hash"]))
                                {
                                    byte[] hash = (byte[])reader["hash"];
                                    problemHash = Util.Convert2Hexstring(hash);
                                }
                                courseID = Convert.ToInt32(DBUtil.DB2Value(reader["courseid"], 0));
                            }
                        }
                        if (string.IsNullOrEmpty(problemHash))
                        {
                            problemHash = "UnknownHash-" + problemID;
                        }
                        if (string.IsNullOrEmpty(problemSN))
                        {
                            problemSN = problemHash;
                        }
                        //从课程ID获得课程SN
                        string bankSN = "";
                        string coursecode = "";
                        List<COURSE> all_courses = COURSEManager.GetAllCourses();
                        COURSE c_temp = all_courses.Find(c => c.CourseID == courseID);
                        if (c_temp != null)
                        {
                            bankSN = c_temp.SN;
                            coursecode = c_temp.CourseCode;
                        }
                        double cur_full_score = 0;
                        System.Xml.XmlElement node_p = apprnode as System.Xml.XmlElement;
                        cur_full_score = Convert.ToDouble(node_p["RESULT"].GetAttribute("SCORE"));
                        double fullScore = 1;
                        if (cur_full_score > 0) fullScore = cur_full_score;
                        //保存数据 
                        EXAMDATA_RESULTS.Rows.Add(paperSN,
                            userName,
                            problemSN,
                            problemHash,
                            problemType,
                            bankSN,
                            coursecode,
                            fullScore,
                            cur_full_score
                            );
                    }
                }
                else
                {
                    //根据preview还原试卷
                    List<int> problemIDList = new List<int>();
                    // problemTable lives across all students of this paper, so each problem's sn,
                    // hash and courseID are queried only once per upload.
                    foreach(KeyValuePair<int,ProblemCache> kv in PaperProblems)
                    {
                        if (!kv.Value.IsGroup)
                        {
                            DataRow[] rows = problemTable.Select("problemID=" + kv.Key);
                            if (rows.Length == 0)
                            {
                                problemIDList.Add(kv.Key);
                            }
                        }
                    }
                    if (problemIDList.Count>0)
                    {
                        string sql = "select problemid,sn,hash,courseID from problem where problemid in (" + Util.Join(problemIDList) + ")";
                        DataTable dtemp = new DataTable();
                        db.Fill(dtemp, sql);
                        foreach (DataRow row in dtemp.Rows)
                        {
                            // A NULL hash throws InvalidCastException here. That escapes to
                            // UploadExamData's per-paper catch, and the paper is not recorded as
                            // uploaded.
                            byte[] hash = (byte[])row["hash"];
                            string hashStr = Util.Convert2Hexstring(hash);
                            problemTable.Rows.Add(row["problemid"],
                                                row["sn"],
                                                hashStr,
                                                row["courseID"]);
                        }

                    }
                    foreach (KeyValuePair<int,ProblemCache> kv in PaperProblems)
                    {
                        if (kv.Value.IsGroup)
                        {
                            continue;
                        }
                        int problemID = kv.Value.ProblemID;
                        if (problemID == 0)
                        {
                            NatureLogger.Log(LEVEL.ERROR, "UploadPaperAnalyseDataToBankServer", "b.ProblemID为0,paperID:" + paperID + ",problemID:" + problemID);
                            continue;
                        }
                        ProblemCache p_temp = kv.Value;
                        int problemType = p_temp.Type;
                        string problemSN = "";
                        string problemHash = "";
                        int courseID = 0;

                        DataRow[] rows = problemTable.Select("ProblemID=" + kv.Key);
                        if (rows.Length > 0)
                        {
                            problemSN = Convert.ToString(DBUtil.DB2Value(rows[0]["sn"], ""));
                            problemHash = Convert.ToString(DBUtil.DB2Value(rows[0]["hash"], ""));
                            courseID = Convert.ToInt32(DBUtil.DB2Value(rows[0]["courseID"], 0));
                        }
                        if (string.IsNullOrEmpty(problemHash))
                        {
                            problemHash = PROBLEMService.GetProblemHashString(p_temp.Main, p_temp.Subs);
                        }
                        if (string.IsNullOrEmpty(problemSN))
                        {
                            problemSN = problemHash;
                        }

                        //从课程ID获得课程SN
                        string bankSN = "";
                        string coursecode = "";
                        List<COURSE> all_courses = COURSEManager.GetAllCourses();
                        COURSE c_temp = all_courses.Find(c => c.CourseID == courseID);
                        if (c_temp != null)
                        {
                            bankSN = c_temp.SN;
                            coursecode = c_temp.CourseCode;
                        }
                        double cur_full_score = 0;
                        // The earned score comes from the matching PR node, or 0 when the
                        // student's XML has none; the full score is the problem's Mark.
                        System.Xml.XmlNode node = doc.DocumentElement.SelectSingleNode("//PR[@PID=\"" + p_temp.ProblemID + "\"]");
                        if (node != null)
                        {
                            System.Xml.XmlElement node_p = node as System.Xml.XmlElement;
                            cur_full_score = Convert.ToDouble(node_p["RESULT"].GetAttribute("SCORE"));
                        }

                        //保存数据
                        EXAMDATA_RESULTS.Rows.Add(paperSN,
                            userName,
                            problemSN,
                            problemHash,
                            p_temp.Type,
                            bankSN,
                            coursecode,
                            p_temp.Mark,
                            cur_full_score
                            );
                    }
                }
                // Flushes only when the index is a multiple of 10 and this student had results.
                // Example: with 25 students all having results, posts go out after 10, 20 and 25.
                // The batch is labelled with the 10th student's name even though it holds all ten
                // students' rows.
                if (curstudentIndex % commitSize == 0)
                {
                    if (EXAMDATA_RESULTS.Rows.Count > 0)
                    {
                        UploadStudentResults(paperSN, userName, EXAMDATA_RESULTS);
                    }
                    totalstudentProblemCount = totalstudentProblemCount + EXAMDATA_RESULTS.Rows.Count;
                    EXAMDATA_RESULTS.Rows.Clear();

                }
            }
        }

        // Rows left after the loop go out in one final post under a fixed label instead of a user
        // name.
        if (EXAMDATA_RESULTS.Rows.Count > 0)
        {
            UploadStudentResults(paperSN, "最后一组", EXAMDATA_RESULTS);
        }
        // Counts every result row sent, including the last group.
        totalstudentProblemCount = totalstudentProblemCount + EXAMDATA_RESULTS.Rows.Count;
        #endregion 
        // All student summaries go out in a single post after the result rows.
        UploadStudents(EXAMDATA_STUDENTS);

        JsonObject jsonPaper = new JsonObject();
        jsonPaper.setAttribute("paperid", paperID);
        jsonPaper.setAttribute("sn", paperSN);
        jsonPaper.setAttribute("customernumber", FromCustomerNumber);

        List<TestArrange> arrangeList = TestArrangeManager.GetTestArranges(paperID);
        DateTime beginTime = DateTime.Now;
        DateTime endTime = DateTime.Now;
        // The window is the earliest begin and latest end over all arrangements, or the current
        // time when there are none.
        if (arrangeList.Count > 0)
        {
            beginTime = arrangeList[0].TestBeginTime;
            endTime = arrangeList[0].TestEndTime;
        }
        foreach (TestArrange ta in arrangeList)
        {
            if (beginTime > ta.TestBeginTime)
            {
                beginTime = ta.TestBeginTime;
            }
            if (endTime < ta.TestEndTime)
            {
                endTime = ta.TestEndTime;
            }
        }

        jsonPaper.setAttribute("testbegtintime", beginTime.ToString("yyyy-MM-dd HH:mm:ss"));
        jsonPaper.setAttribute("testendtime", endTime.ToString("yyyy-MM-dd HH:mm:ss"));
        // The stored setting's mode is sent when present; otherwise the mode computed above (0 or
        // 2).
        jsonPaper.setAttribute("testmode", setting != null ? setting.TestMode : testMode);
        jsonPaper.setAttribute("fullscore", FullScore);
        jsonPaper.setAttribute("studentCount", EXAMDATA_STUDENTS.Rows.Count);
        jsonPaper.setAttribute("studentProblemCount", totalstudentProblemCount);

        var syncUrl = ConfigManager.GetConfig("SyncDataServerUrl");
        var requestPath = syncUrl + "/plugin/banks/bankserver.aspx";
        Dictionary<string, string> para = new Dictionary<string, string>();
        para.Add("action", "SavePaperAnalyseRecord");
        para.Add("data",Util.EncodeBase64("utf-8",jsonPaper.ToString()));
        String resultMsg = Nature.Common.HttpUtil.Post(requestPath, para);
        // A reply that is not JSON leaves jsonResult null and throws. The paper then stays
        // unrecorded and is offered again next time.
        JsonObject jsonResult = JsonTextParser.ParseText(resultMsg) as JsonObject;
        if (Convert.ToBoolean(jsonResult.getAttribute("success")))
        {
            // The same replace-style upload record as FinishPaperUpload, written only after the
            // server confirms success.
            string sql = "delete from PaperAnalyseUploadRecord where paperid=@paperID\n";
            sql += "insert into PaperAnalyseUploadRecord(PaperID,PaperSN,StudentCount,StudentProblemCount,LastUploadTime) values(@paperID,@paperSN,@studentCount,@studentProblemCount,getdate()) ";
            db.ExecuteNonQuery(sql, 
                db.MakeInParam("paperID", paperID),
                db.MakeInParam("paperSN", paperSN),
                db.MakeInParam("studentCount", EXAMDATA_STUDENTS.Rows.Count),
                db.MakeInParam("studentProblemCount", totalstudentProblemCount));
        }
        Response.Write("上传数据完成！paperid:" + paperID + ",sn:" + paperSN + "<br>");
         
    }

    private void UploadPaperData(JsonObject jsonPaper)
    {
    }

    /// <summary>
    /// Posts all rows of the student table as one Base64 UTF-8 JSON array with action
    /// SaveExamStudents. The reply's success flag is parsed but does not change anything, and a
    /// reply that is not JSON throws.
    /// </summary>
    private void UploadStudents(DataTable EXAMDATA_STUDENTS)
    {
        //准备bankserver需要的数据
        JsonArray array = new JsonArray();
        foreach (DataRow row in EXAMDATA_STUDENTS.Rows)
        {
            JsonObject jsonRow = new JsonObject();
            jsonRow.setAttribute("PaperSN", (DBUtil.DB2Value(row["PaperSN"], "")).ToString());
            jsonRow.setAttribute("FromCustomerNumber", (DBUtil.DB2Value(row["FromCustomerNumber"], "")).ToString());
            jsonRow.setAttribute("UserName", (DBUtil.DB2Value(row["UserName"], "")).ToString());
            jsonRow.setAttribute("FinishedProblems", (DBUtil.DB2Value(row["FinishedProblems"], "")).ToString());
            jsonRow.setAttribute("TotalProblems", (DBUtil.DB2Value(row["TotalProblems"], "")).ToString());
            jsonRow.setAttribute("TimeSpell", (DBUtil.DB2Value(row["TimeSpell"], "")).ToString());
            jsonRow.setAttribute("CommitTime", (DBUtil.DB2Value(row["CommitTime"], "")).ToString());
            jsonRow.setAttribute("MaxScore", (DBUtil.DB2Value(row["MaxScore"], "")).ToString());
            jsonRow.setAttribute("RankRate", (DBUtil.DB2Value(row["RankRate"], "")).ToString());
            array.Add(jsonRow);
        }

        var syncUrl = ConfigManager.GetConfig("SyncDataServerUrl");
        var requestPath = syncUrl + "/plugin/banks/bankserver.aspx";
        

        Dictionary<string, string> para = new Dictionary<string, string>();
        para.Add("action", "SaveExamStudents");
        para.Add("data", Util.EncodeBase64("utf-8", array.ToString()));
        
        string resultMsg = Nature.Common.HttpUtil.Post(requestPath, para);
        NatureLogger.Log(LEVEL.WARNING, "update.aspx>UploadStudentResults", "上传试卷的答案信息！" + resultMsg);
        JsonObject jsonResult = JsonTextParser.ParseText(resultMsg) as JsonObject;
        if (Convert.ToBoolean(jsonResult.getAttribute("success")))
        {
        }
    }

    /// <summary>
    /// Posts one batch of result rows with the paper SN and a user label, using action
    /// SaveExamResults and a longer timeout than the student post. The reply's success flag does
    /// not change anything, and a reply that is not JSON throws.
    /// </summary>
    private void UploadStudentResults(string paperSN,string userName,DataTable EXAMDATA_RESULTS)
    {
        //准备bankserver需要的数据
        JsonArray array = new JsonArray();
        foreach (DataRow row in EXAMDATA_RESULTS.Rows)
        {
            JsonObject jsonRow = new JsonObject();
            jsonRow.setAttribute("PaperSN", (DBUtil.DB2Value(row["PaperSN"], "")).ToString());
            jsonRow.setAttribute("UserName", (DBUtil.DB2Value(row["UserName"], "")).ToString());
            jsonRow.setAttribute("ProblemSN", (DBUtil.DB2Value(row["ProblemSN"], "")).ToString());
            jsonRow.setAttribute("ProblemHash", (DBUtil.DB2Value(row["ProblemHash"], "")).ToString());
            jsonRow.setAttribute("BasicType", (DBUtil.DB2Value(row["BasicType"], "")).ToString());
            jsonRow.setAttribute("CourseSN", (DBUtil.DB2Value(row["CourseSN"], "")).ToString());
            jsonRow.setAttribute("CourseCode", (DBUtil.DB2Value(row["CourseCode"], "")).ToString());
            jsonRow.setAttribute("FullScore", (DBUtil.DB2Value(row["FullScore"], "")).ToString());
            jsonRow.setAttribute("GetScore", (DBUtil.DB2Value(row["GetScore"], "")).ToString());
            array.Add(jsonRow);
        }

        var syncUrl = ConfigManager.GetConfig("SyncDataServerUrl");
        var requestPath = syncUrl + "/plugin/banks/bankserver.aspx";
       

        Dictionary<string, string> para = new Dictionary<string, string>();
        para.Add("action", "SaveExamResults");
        para.Add("sn",paperSN);
        para.Add("username",userName);
        para.Add("data", Util.EncodeBase64("utf-8", array.ToString()));
        
        string resultMsg = Nature.Common.HttpUtil.Post(requestPath, para,180000);
        NatureLogger.Log(LEVEL.WARNING, "update.aspx>UploadStudentResults", "上传试卷的答案信息！papersn:"+paperSN+",username:"+userName+",count:"+array.Count);
        JsonObject jsonResult = JsonTextParser.ParseText(resultMsg) as JsonObject;
        if (Convert.ToBoolean(jsonResult.getAttribute("success")))
        {
        }
    }

    /// <summary>
    /// Matches local system courses against the bundled cloud course list. The first pass copies
    /// course code, and possibly revision and SN, onto courses that still have revision 0. After a
    /// cache reset, the second pass reports where the cloud has a newer revision. It also moves
    /// users, groups and paper links from each course to the local course with the same 4-character
    /// prefix and the highest revision.
    /// </summary>
    private void HandleOldCourse()
    {
        //获得本地课程
        //本地班级对应到当前最新班级。
        //1.如果版本号一致，且没有绝对地名称大于3天的数据，
        //2.如果版本号一致，但是存在大于3天的数据，更新课程名称了。
        //3.如果版本号不一致，认为是旧课程，
        //3.1如果存在同四位，如果云端存在四位相同的课程，且时间相差三天以上，则认为是更新文件
        //3.2需要获得，本地该课程开始时间、结束时间，中间时间、最后更新时间，云端该课程的开始时间、结束时间、中间时间、最后更新时间
        //如果本地课程的开始时间、结束时间、中间时间、最后更新时间与云端课程的开始时间、结束时间、中间时间、最后更新时间的比较，如果大于1天，则认为是更新文件。
        //如果版本号不一致也没有找到匹配的名称，则认为不是更新文件。
        List<COURSE> course_list = COURSEManager.GetAllCourses();
        // The list comes from the bundled banks.bin file, not from a live query.
        List<JsonObject> online_courses = GetCloudCourseList(false);
        foreach (COURSE curCourse in course_list)
        {
            // Courses with CreateID above 0 are skipped in both passes.
            if (curCourse.CreateID > 0)
            {
                continue;
            }
            JsonObject localJson = GetLocalCourseInfo(curCourse.CourseID);
            //如果课程根本没有大题则尝试跳过云端检测
            if (Convert.ToInt32(localJson.getAttribute("problemCount")) == 0)
            {
                continue;
            }
            if (curCourse.Revision > 0)
            {
                continue;
            }
            foreach (JsonObject onlineJson in online_courses)
            {
                string name = onlineJson.getAttribute("name").ToString();
                DateTime maxUpdated = Convert.ToDateTime(onlineJson.getAttribute("maxUpdated"));
                // Every cloud entry with the same name is applied in list order, so when several
                // share a name the last one's values win.
                if (curCourse.Name == name)
                {
                    TimeSpan ts = Convert.ToDateTime(localJson.getAttribute("maxUpdated")) - maxUpdated;
                    // Within three days either way of the cloud entry's maxUpdated, the revision,
                    // code and SN are copied; otherwise only the code is copied. Example: a
                    // 2.5-day gap copies all three, while a 4-day gap copies only the code.
                    if (Math.Abs(ts.TotalDays)<3)
                    {
                        //修改课程编号、小版本号。
                        string sql = "if exists (select * from course where courseid=@courseid )\n";
                        sql += "update course set revision=@revision,coursecode=@coursecode,sn=@sn where courseid=@courseid";
                        
                        IDBHelper db = DBUtil.GetInstance();
                        db.ExecuteNonQuery(sql, db.MakeInParam("courseid", curCourse.CourseID),db.MakeInParam("revision",onlineJson.getAttribute("revision").ToString()),
                                        db.MakeInParam("coursecode", onlineJson.getAttribute("coursecode").ToString()),
                                        db.MakeInParam("sn",DBUtil.GetNull(onlineJson.getAttribute("sn").ToString()))
                            );
                    }
                    else
                    {
                        //只修改课程编号
                        string sql = "update course set coursecode=@coursecode where courseid=@courseid";
                        IDBHelper db = DBUtil.GetInstance();
                        db.ExecuteNonQuery(sql, db.MakeInParam("courseid", curCourse.CourseID),
                                        db.MakeInParam("coursecode", onlineJson.getAttribute("coursecode").ToString()));
                    }

                }
            }
        }

        //刷新缓存
        HttpRuntime.Cache.Remove("all_course_list");
        //重新加载本地课程
        course_list = COURSEManager.GetAllCourses();
        foreach (COURSE curCourse in course_list)
        {
            //包含升级版课程，可能原来已经是3版了。
            if (curCourse.CreateID > 0)
            {
                continue;
            }
                //判断是否正式版课程库
                if (!System.Text.RegularExpressions.Regex.IsMatch(curCourse.CourseCode, "^[A-Z0-9][0-9][0-9][0-9]"))
                {
                    continue;
                }
                int courseID = curCourse.CourseID;
                string coursecode = curCourse.CourseCode;
                //查找当前课程的Banks中最新版
                COURSE newCourse = GetLocalNewCourse(coursecode);
                Nature.Common.Json.JsonObject maxVersion = GetMaxRevision(coursecode, online_courses);
                if (maxVersion != null)
                {
                    // Reports a newer cloud revision but does not download it.
                    if (newCourse.Revision < Convert.ToInt32(maxVersion.getAttribute("revision")))
                    {
                        Response.Write("题库" + maxVersion.getAttribute("coursecode").ToString() + "可更新！版本：" + Convert.ToInt32(maxVersion.getAttribute("revision")) + "，发布时间：" + maxVersion.getAttribute("lastupdated").ToString());
                        NatureLogger.Log(LEVEL.ERROR, "Update.HandleOldCourse", "题库" + maxVersion.getAttribute("coursecode").ToString() + "可更新！版本：" + Convert.ToInt32(maxVersion.getAttribute("revision")) + "，发布时间：" + maxVersion.getAttribute("lastupdated").ToString());
                        Response.Write("<br>");
                    }
                }
                // Moves links to the newest local course of the same prefix when that is a
                // different course.
                if (newCourse != null && newCourse.CourseID != courseID)
                {
                    UpgradeCoursesUsers(courseID, newCourse.CourseID);
                }
            
        }
    }

    /// <summary>
    /// 获得本地课程的最小时间、最大时间、题目数量，以验证该版本是否接近最新版
    /// </summary>
    /// <param name="courseID"></param>
    /// <returns></returns>
    private JsonObject GetLocalCourseInfo(int courseID)
    {
        // Counts problems linked to level-0 content of the course, with their earliest and latest
        // lastupdated. An aggregate query always returns one row, so an empty course gives
        // problemCount 0 and no date attributes.
        string sql = "select max(p.lastupdated) as MaxUpdated,min(p.lastupdated) as MinUpdated,count(*) as ProblemCount from problem p inner join problemscontents pc on p.problemid=pc.problemid  inner join content ct on ct.contentid=pc.contentid and ct.level=0 where ct.courseid=@courseID";
        IDBHelper db = DBUtil.GetInstance();
        using (IDataReader reader = db.ExecuteReader(sql, db.MakeInParam("courseID", courseID)))
        {
            if (reader.Read())
            {
                JsonObject jresult = new JsonObject();
                jresult.setAttribute("problemCount", Convert.ToInt32(DBUtil.DB2Value(reader["ProblemCount"], 0)));
                if (!System.DBNull.Value.Equals(reader["minUpdated"]))
                {
                    jresult.setAttribute("minUpdated", Convert.ToDateTime(reader["minUpdated"]));
                }
                if (!System.DBNull.Value.Equals(reader["maxUpdated"]))
                {
                    jresult.setAttribute("maxUpdated", Convert.ToDateTime(reader["maxUpdated"]));
                }
                return jresult;
            }
            else
            {
                throw new Exception("非法格式！");
            }
        }
    }

    /// <summary>
    /// 获得云端课程信息。
    /// </summary>
    /// <param name="online"></param>
    /// <returns></returns>
    private List<JsonObject> GetCloudCourseList(bool online)
    {
        // Returns cloud course descriptions as JSON objects. With online false it reads
        // ~/plugin/banks/banks.bin, swaps bytes 0..9 with bytes 10..19 (a swap that undoes
        // itself), decompresses the result and parses a JSON array. A file shorter than 20 bytes
        // throws. With online true it queries course_list in the NatureBanks database instead.
        List<JsonObject> courses_list = new List<JsonObject>();
        if (!online)
        {
            string filepath = Server.MapPath("~/plugin/banks/banks.bin");
            byte[] binary = Nature.Common.FileUtil.ReadFile(filepath);
            for (int i = 0; i < 10; i++)
            {
                var temp = binary[i];
                binary[i] = binary[i + 10];
                binary[i + 10] = temp;
            }
            string banksContain = Nature.Common.Util.UnCompress(binary);
            JsonArray msgResult = JsonTextParser.ParseText(banksContain) as JsonArray;
            foreach (var item in msgResult.Items)
            {
                JsonObject jobj = item as JsonObject;
                courses_list.Add(jobj);
            }

        }
        else
        {
            // Sorted by 4-character prefix and then lastupdated, the same order OutputCourseList
            // uses to number revisions.
            string cloudSql = "select id,name,coursecode,description,lastupdated,sn,revision,problemcount,author,maxUpdated,minUpdated from course_list where isnull(DeleteFlag,0)=0 order by substring(coursecode,1,4),lastupdated ";

            IDBHelper db = DBUtil.CreateInstance("", System.Configuration.ConfigurationManager.ConnectionStrings["NatureBanks"].ConnectionString);

            DataTable courselist = new DataTable();
            db.Fill(courselist, cloudSql);
            foreach(DataRow row in courselist.Rows)
            {
                Nature.Common.Json.JsonObject csJson = new Nature.Common.Json.JsonObject();
                csJson.setAttribute("id", Convert.ToInt32(row["ID"]));
                csJson.setAttribute("name",row["Name"].ToString());
                csJson.setAttribute("coursecode",row["CourseCode"].ToString());
                csJson.setAttribute("description",row["description"].ToString());
                csJson.setAttribute("lastupdated",Convert.ToDateTime(row["lastupdated"]).ToString("yyyy-MM-dd HH:mm:ss"));
                csJson.setAttribute("sn",DBUtil.DB2Value(row["sn"],"").ToString());
                csJson.setAttribute("revision",Convert.ToInt32(DBUtil.DB2Value(row["revision"], 0)));
                csJson.setAttribute("problemcount",Convert.ToInt32(DBUtil.DB2Value(row["problemcount"], 0)));
                csJson.setAttribute("author",row["author"].ToString());
                csJson.setAttribute("maxUpdated",row["maxUpdated"].ToString());
                csJson.setAttribute("minUpdated",row["minUpdated"].ToString());
                courses_list.Add(csJson);
            }
        }
        return courses_list;

    }

    /// <summary>
    /// 升级用户的课程权限到新课程
    /// </summary>
    /// <param name="oldCourseID"></param>
    /// <param name="newCourseID"></param>
    private void UpgradeCoursesUsers(int oldCourseID,int newCourseID)
    {
        // Moves course links from oldCourseID to newCourseID in one batch and records the pair in
        // Course_Map. Equal IDs return at once.
        if (oldCourseID == newCourseID)
        {
            return;
        }
        // User and group rows move only when the user or group has no row for the new course yet;
        // rows that would duplicate stay under the old course. Paper links move the same way, and
        // any links left on the old course are then deleted.
        string sql = "update CoursesUsers set courseid=@newCourseID from CoursesUsers cu1 where courseID = @oldCourseID and not exists(select courseid from CoursesUsers cu where cu.courseID = @newCourseID and cu.UserID = cu1.UserID)"
                    + Environment.NewLine + " update CoursesGroups set courseid = @newCourseID from CoursesGroups cg1 where courseID = @oldCourseID and not exists(select courseid from CoursesGroups cg where cg.courseID = @newCourseID and cg.GroupID = cg1.GroupID)"
                    + Environment.NewLine + " update papercourse set CourseID = @newCourseID where courseid = @oldCourseID and paperid not in (select paperid from PaperCourse where courseid = @newCourseID)"
                    + Environment.NewLine + " delete from papercourse where courseid = @oldCourseID"
                    + Environment.NewLine;
        // The mapping row is inserted only once, so running the upgrade again leaves Course_Map
        // unchanged.
        sql += " if not exists(select * from Course_Map where OldCourseID=@oldCourseID and NewCourseID=@newCourseID)" + Environment.NewLine
            + " insert into Course_Map(OldCourseID,NewCourseID) values(@oldCourseID,@newCourseID)" + Environment.NewLine;
                
        IDBHelper db = DBUtil.GetInstance();
        db.ExecuteNonQuery(sql, db.MakeInParam("oldCourseID", oldCourseID), db.MakeInParam("newCourseID", newCourseID));

        NatureLogger.Log(LEVEL.ERROR,"Update.UpgradeCoursesUsers","处理新"+oldCourseID+"旧"+newCourseID+"课程的对应关系。");
    }

    /// <summary>
    /// 获得相同专业的最大的小版本
    /// </summary>
    /// <param name="coursecode"></param>
    /// <param name="json_courses"></param>
    /// <returns></returns>
    private JsonObject GetMaxRevision(string coursecode, List<JsonObject> json_courses)
    {
        // Finds the cloud entry sharing the first four characters of coursecode with the highest
        // revision, or null if none shares it. Because the comparison is >=, a tie goes to the
        // later entry. Example: revisions 0, 2, 2 return the third entry. The regex is not
        // anchored here, and a cloud code shorter than four characters throws in Substring.
        int max_revision = -1;
        if (!System.Text.RegularExpressions.Regex.IsMatch(coursecode, "[A-Z0-9][0-9][0-9][0-9]"))
        {
            return null;
        }
        JsonObject result = null;
        foreach (JsonObject json_temp in json_courses)
        {
            string temp_code = json_temp.getAttribute("coursecode").ToString();
            if (temp_code.Substring(0, 4) == coursecode.Substring(0,4))
            {
                int temp_revision = Convert.ToInt32(json_temp.getAttribute("revision"));
                if (temp_revision >= max_revision)
                {
                    max_revision = temp_revision;
                    result = json_temp;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// 获得本地新课程匹配课程    
    /// </summary>
    /// <param name="coursecode"></param>
    /// <returns></returns>
    private COURSE GetLocalNewCourse(string coursecode)
    {
        // Returns the local system course with the same 4-character prefix and the highest
        // Revision, with ties going to the later course in the list. It returns null only when the
        // code does not start with a letter or digit followed by three digits. Courses shorter
        // than four characters are skipped by the length check.
        if (!System.Text.RegularExpressions.Regex.IsMatch(coursecode, "^[A-Z0-9][0-9][0-9][0-9]"))
        {
            return null;
        }
        List<COURSE> courses = COURSEManager.GetAllCourses();
        int courseID = 0;
        int maxRevision = -1;
        COURSE find = null;
        foreach (COURSE curCourse in courses)
        {
            if (curCourse.CreateID > 0)
            {
                continue;
            }
                //判断是否正式版课程库
                if (!System.Text.RegularExpressions.Regex.IsMatch(coursecode, "^[A-Z0-9][0-9][0-9][0-9]"))
                {
                    continue;
                }
                if (curCourse.CourseCode.Length >= 4 && curCourse.CourseCode.Substring(0, 4) == coursecode.Substring(0, 4))
                {
                    if (curCourse.Revision >= maxRevision)
                    {
                        courseID = curCourse.CourseID;
                        maxRevision = curCourse.Revision;
                        find = curCourse;
                    }
                }
        }
        return find;
    }
}
