/*
 * Persists readings in a local SQLite file through one static connection, so InitSqlite must run
 * before any other method uses db. Three tables are used: Biodata_db holds sample arrays split
 * into high and low bytes, HealthData_db holds HR, SP02, SYS and DIA as strings, and Walklist_db
 * holds one step and quality value per record. Save methods stamp each row with the static Userid,
 * and readers add a uid filter only when their uid argument is not empty. Time filters compare the
 * sql_datetime text, written as yyyy-MM-dd HH:mm:ss. That fixed-width text sorts in time order, so
 * BETWEEN and < work as plain string comparisons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Plugin.Selbetia.Ble.Abstractions;
using SQLite;

namespace Plugin.Selbetia.Ble
{
    public static class Database
    {
        /// <summary>
        /// Written into the uid column of every row the save methods create or update, so it must
        /// be set before saving for those rows to match a later uid-filtered query.
        /// </summary>
        public static string Userid = "";
        public static  string Client_id, Client_secret, Appos, deviceid;
        /// <summary>
        /// 表示数据库连接的类。
        /// </summary>
        public static SQLiteConnection db;//SQLite
        public static void InitSqlite()
        {
            // The file db.db3 sits in the Personal special folder, so a repeated call opens the
            // same database rather than a new one.
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var databasePath = System.IO.Path.Combine(folder, "db.db3");
            // With the second argument true, DateTime properties such as datetime are stored as
            // ticks; the range queries below filter on the sql_datetime text instead, while ORDER
            // BY datetime still sorts by time.
            db = new SQLiteConnection(databasePath, true); // SQLite
            // CreateTable creates each table if it is absent and adds any mapped column missing
            // from an existing one.
            db.CreateTable<Biodata_db>();
            db.CreateTable<HealthData_db>();
            db.CreateTable<Walklist_db>();
        }
        /// <returns>The sqlite biodata filelist l.</returns>
        /// <param name="uid">Uid.</param>
        /// <param name="limit">Limit number.</param>
        /// <param name="offset">Offset number.</param>

        public static List<BioDataFileList> GetSqlite_biodata_filelist_l(string uid, int limit, int offset)
        {
            List<BioDataFileList> bioList = new List<BioDataFileList>();
            // Pages through rows newest first by _id; limit and offset go straight into the text,
            // so limit 10 with offset 20 yields the 21st to 30th newest rows.
            string sql = "SELECT _id,datetime FROM Biodata_db  ORDER BY _id  desc   limit " + limit + " Offset " + offset;
            object[] args = new object[0];
            // A non-empty uid swaps in the filtered query and binds uid as a parameter; otherwise
            // rows of every user are listed.
            if (uid != "") { sql = "SELECT _id,datetime FROM Biodata_db WHERE uid=?  ORDER BY _id  desc   limit " + limit + " Offset " + offset; args = new object[] { uid }; }
            // Only _id and datetime are selected, so the other properties of each returned
            // Biodata_db keep their defaults; only those two are copied out below.
            List<Biodata_db> temp = db.Query<Biodata_db>(sql, args);
            foreach (var aa in temp)
            {
                bioList.Add(new BioDataFileList { FileId = aa.Id, FileCreateDate = aa.datetime });
            }
            return bioList;

        }
        /// <summary>
        /// Same newest-first paging as the biodata listing, applied to HealthData_db.
        /// </summary>
        public static List<HealthDataFileList> GetSqlite_healthdata_filelist_l(string uid, int limit, int offset)
        {
            List<HealthDataFileList> healthList = new List<HealthDataFileList>();
            string sql = "SELECT _id,datetime FROM HealthData_db  ORDER BY _id  desc  limit " + limit + " Offset " + offset;
            object[] args = new object[0];
            if (uid != "") { sql = "SELECT _id,datetime FROM HealthData_db WHERE  uid=?  ORDER BY _id  desc  limit " + limit + " Offset " + offset; args = new object[] { uid }; }
            List<HealthData_db> temp = db.Query<HealthData_db>(sql, args);
           
            foreach (var aa in temp)
            {
                healthList.Add(new HealthDataFileList { FileId = aa.Id, FileCreateDate = aa.datetime });
            }
            return healthList;
        }




        /// <summary>
        /// Lists biodata rows whose sql_datetime falls in the inclusive range from str to end,
        /// oldest first. Both bounds are cut to whole seconds, so an end time of 12:00:00.900
        /// becomes 12:00:00 and a row stored at 12:00:00 is still included.
        /// </summary>
        public static List<BioDataFileList> GetSqlite_biodata_filelist(string uid,DateTime str, DateTime end)
        {
            List<BioDataFileList> bioList = new List<BioDataFileList>();
            string sd = str.ToString("yyyy-MM-dd HH:mm:ss");
            string ed = end.ToString("yyyy-MM-dd HH:mm:ss");
            string sql = "SELECT _id,datetime FROM Biodata_db WHERE sql_datetime BETWEEN '" + sd + "' AND '" + ed + "'  ORDER BY datetime";
            object[] args = new object[0];
            if (uid != "") { sql = "SELECT _id,datetime FROM Biodata_db WHERE uid=? and sql_datetime BETWEEN '" + sd + "' AND '" + ed + "'  ORDER BY datetime"; args = new object[] { uid }; }
            List<Biodata_db> temp = db.Query<Biodata_db>(sql, args);
            foreach (var aa in temp)
            {
                bioList.Add(new BioDataFileList { FileId = aa.Id, FileCreateDate = aa.datetime });
            }
            return bioList;

        }
        /// <summary>
        /// Same inclusive time-range listing as the biodata version, over HealthData_db.
        /// </summary>
        public static List<HealthDataFileList> GetSqlite_healthdata_filelist(string uid, DateTime str, DateTime end)
        {
            List<HealthDataFileList> healthList = new List<HealthDataFileList>();
            string sd = str.ToString("yyyy-MM-dd HH:mm:ss");
            string ed = end.ToString("yyyy-MM-dd HH:mm:ss");
            string sql = "SELECT _id,datetime FROM HealthData_db WHERE sql_datetime BETWEEN '" + sd + "' AND '" + ed + "'  ORDER BY datetime";
            object[] args = new object[0];
            if (uid != "") { sql = "SELECT _id,datetime FROM HealthData_db WHERE  uid=? and sql_datetime BETWEEN '" + sd + "' AND '" + ed + "'  ORDER BY datetime"; args = new object[] { uid }; }
            List<HealthData_db> temp = db.Query<HealthData_db>(sql, args);
            foreach (var aa in temp)
            {
                healthList.Add(new HealthDataFileList { FileId = aa.Id, FileCreateDate = aa.datetime });
            }
            return healthList;
        }


        /// <summary>
        /// Removes every row older than d from all three tables; the comparison is strict, so a row
        /// stamped exactly at d stays.
        /// </summary>
        public static void DeleteOldData(DateTime d)
        {
            string d1 = d.ToString("yyyy-MM-dd HH:mm:ss");

            string sql = "SELECT * FROM Walklist_db WHERE  sql_datetime < '" + d1 + "' ";
            List<Walklist_db> b = db.Query<Walklist_db>(sql);
            foreach (Walklist_db aa in b)
            {
                db.Delete(aa);
            }
            // Delete works by primary key, so selecting only _id and datetime is enough to remove
            // each row; rows go one statement at a time.
            sql = "SELECT _id,datetime FROM Biodata_db  WHERE  sql_datetime < '" + d1 + "' ";
            List<Biodata_db> c = db.Query<Biodata_db>(sql);
            foreach (Biodata_db aa in c)
            {
                db.Delete(aa);
            }
            sql = "SELECT _id,datetime FROM HealthData_db WHERE  sql_datetime < '" + d1 + "' ";
            List<HealthData_db> temp = db.Query<HealthData_db>(sql);
           
            foreach (var aa in temp)
            {
                db.Delete(aa);
            }
        }

        /// <summary>
        /// 依資料庫_ID取得生理訊號
        /// </summary>
        /// <param name="id">資料庫ID</param>

        public static BioData GetSqlite_biodata(int id)
        {
            // _id is the key, so at most one row comes back; with none the loop is skipped and an
            // empty BioData is returned.
            string sql = "SELECT * FROM Biodata_db WHERE _id=" + id;
            List<Biodata_db> temp = db.Query<Biodata_db>(sql);
           
            BioData j = new BioData();
            foreach (var aa in temp)
            {
                List<int> temp2 = new List<int>();
                List<int> temp3 = new List<int>();
                List<int> temp4 = new List<int>();
               
                // Each sample is rebuilt as high*256+low; for example high 0x01 and low 0x2C give
                // 300. The loop length comes from ir_hight, so all six arrays must be at least
                // that long.
                for (int i5 = 0; i5 < aa.ir_hight.Length; i5++)
                {
                    temp2.Add((aa.ir_hight[i5]) * 256 + aa.ir_low[i5]);
                    temp3.Add((aa.ppg_hight[i5]) * 256 + aa.ppg_low[i5]);
                    temp4.Add((aa.ecg_hight[i5]) * 256 + aa.ecg_low[i5]);
                }
                int[] ir = null;
                int[] ppg = null;
                int[] ecg = null;
                
                // A row with zero samples yields null IR, PPG and ECG rather than empty arrays.
                if(temp2.Count>0)
                {
                    ir = temp2.ToArray();
                    ppg = temp3.ToArray();
                    ecg = temp4.ToArray();
                }
         

                j = new BioData
                {
                    CreatTime = aa.datetime,
                    IR = ir,
                    PPG = ppg,
                    ECG = ecg
                };
            }
            return j;

        }

        /// <summary>
        /// Same lookup as GetSqlite_biodata but returns the six stored byte arrays as they are,
        /// without combining them.
        /// </summary>
        public static BioData_byte GetSqlite_biodata_byte(int id)
        {
            string sql = "SELECT * FROM Biodata_db WHERE _id=" + id;
            List<Biodata_db> temp = db.Query<Biodata_db>(sql);
            BioData_byte j = new BioData_byte();
            foreach (var aa in temp)
            {
                j = new BioData_byte
                {
                    CreatTime = aa.datetime,
                    ir_h = aa.ir_hight,
                    ir_l = aa.ir_low,
                    ppg_h = aa.ppg_hight,
                    ppg_l = aa.ppg_low,
                    ecg_h = aa.ecg_hight,
                    ecg_l = aa.ecg_low
                };
            }
            return j;

        }

        public static HealthData GetSqlite_healthdata(int id)
        {

            string sql = "SELECT * FROM HealthData_db  where _id=" + id;
            List<HealthData_db> temp = db.Query<HealthData_db>(sql);
            
            // If no row has this _id, a default HealthData is returned.
            HealthData j = new HealthData();
            foreach (var aa in temp)
            {
                // The four values are stored as strings and converted here; a non-numeric string
                // makes Convert.ToInt32 throw FormatException, and a null one gives 0.
                j = new HealthData
                {
                    CreatTime = aa.datetime,
                    HR = Convert.ToInt32(aa.HR),
                    SP02 = Convert.ToInt32(aa.SP02),
                    SYS = Convert.ToInt32(aa.SYS),
                    DIA = Convert.ToInt32(aa.DIA)
                };
            }
            return j;
        }

        /// <summary>
        /// Returns Walklist_db rows in the inclusive time range, oldest first, pairing each stored
        /// step value with its time parsed back from the sql_datetime text.
        /// </summary>
        public static List<WalkData> GetSqlite_Walkdata(string uid, DateTime str, DateTime end)
        {
            List<WalkData> a = new List<WalkData>();
            string ss = str.ToString("yyyy-MM-dd HH:mm:ss");
            string ee = end.ToString("yyyy-MM-dd HH:mm:ss");
            string sql = "SELECT * FROM Walklist_db WHERE Walk_string!='null' and  sql_datetime BETWEEN '" + ss + "' AND '" + ee + "'  ORDER BY sql_datetime";
            object[] args = new object[0];
            if (uid != "") { sql = "SELECT * FROM Walklist_db WHERE uid = ? and Walk_string!='null' and  sql_datetime BETWEEN '" + ss + "' AND '" + ee + "'  ORDER BY sql_datetime"; args = new object[] { uid }; }
            List<Walklist_db> temp = db.Query<Walklist_db>(sql, args);

            foreach (var aa in temp)
            {
                a.Add(new WalkData { DateTime = Convert.ToDateTime(aa.sql_datetime), Walk = aa.Walk_string });
            }
            return a;
        }
        /// <summary>
        /// Same range query as GetSqlite_Walkdata, but filtering on Sleep_string and returning the
        /// quality value stored there.
        /// </summary>
        public static List<SleepData> GetSqlite_Sleepdata(string uid, DateTime str, DateTime end)
        {
            List<SleepData> a = new List<SleepData>();
            string ss = str.ToString("yyyy-MM-dd HH:mm:ss");
            string ee = end.ToString("yyyy-MM-dd HH:mm:ss");
            string sql = "SELECT * FROM Walklist_db WHERE Sleep_string!='null'  and sql_datetime BETWEEN '" + ss + "' AND '" + ee + "'  ORDER BY sql_datetime";
            object[] args = new object[0];
            if (uid != "") { sql = "SELECT * FROM Walklist_db WHERE uid = ? and  Sleep_string!='null'  and sql_datetime BETWEEN '" + ss + "' AND '" + ee + "'  ORDER BY sql_datetime"; args = new object[] { uid }; }
            List<Walklist_db> temp = db.Query<Walklist_db>(sql, args);
            
            foreach (var aa in temp)
            {
                int m = aa.Sleep_string;


                a.Add(new SleepData { DateTime = Convert.ToDateTime(aa.sql_datetime), Sleep = m });
            }
            return a;
        }
        /// <summary>
        /// Returns the matching rows as Data and then rewrites each one with Sleep_string raised by
        /// 10, so the returned Quality is the value before the change. A stored 3 comes back as 3
        /// and is saved as 13; calling again over the same range adds another 10.
        /// </summary>
        public static List<Data>  SetSleepDataToSleeping(string uid, DateTime start, DateTime end)
        {
            string ss = start.ToString("yyyy-MM-dd HH:mm:ss");
            string ee = end.ToString("yyyy-MM-dd HH:mm:ss");
            string sql = "SELECT * FROM Walklist_db WHERE Sleep_string!='null'  and sql_datetime BETWEEN '" + ss + "' AND '" + ee + "'  ORDER BY sql_datetime";
            object[] args = new object[0];
            if (uid != "") { sql = "SELECT * FROM Walklist_db WHERE uid = ? and  Sleep_string!='null'  and sql_datetime BETWEEN '" + ss + "' AND '" + ee + "'  ORDER BY sql_datetime"; args = new object[] { uid }; }
            List<Walklist_db> temp = db.Query<Walklist_db>(sql, args);
            List<Data> ds = new List<Data>();
            foreach (var aa in temp)
            {
                ds.Add(new Data {DateTime=aa.Date_userget,Step= aa.Walk_string, Quality=aa.Sleep_string,Step_byte= aa.Walk_byte });
                // Update writes every mapped column of aa2 to the row whose Id matches, so a
                // column left out of this initializer would be overwritten with its default.
                Walklist_db aa2 = new Walklist_db

                {
                    Id = aa.Id,
                    uid = aa.uid,
                    Walk_string = aa.Walk_string,
                    Sleep_string = aa.Sleep_string + 10,
                    filename = aa.filename,
                    Walk_byte=aa.Walk_byte,
                    Date_userget = aa.Date_userget,
                    Date_string = aa.Date_string,
                    sql_datetime = aa.sql_datetime
                };
                db.Update(aa2);
            }
            return ds;
        }
        /// <summary>
        /// A mid of 0 inserts a new row; any other mid updates the row with that Id, replacing all
        /// of its columns with the arguments.
        /// </summary>
        public static void SaveSqlite_biodata(DateTime d, int mid, string file, byte[] irh, byte[] irl, byte[] ppgh, byte[] ppgl, byte[] ecgh, byte[] ecgl, bool upload)
        {
            // measure_datetime uses slashes, while sql_datetime below uses the dash format that
            // the range and delete queries compare against.
            string d1 = d.ToString("yyyy/MM/dd HH:mm:ss");
            if (mid == 0)
            {
                Biodata_db a = new Biodata_db
                {
                    uid = Userid,
                    access_token = "",
                    measure_datetime = d1,
                    ir_hight = irh,
                    ir_low = irl,
                    ppg_hight = ppgh,
                    ppg_low = ppgl,
                    ecg_hight = ecgh,
                    ecg_low = ecgl,
                    sql_datetime = d.ToString("yyyy-MM-dd HH:mm:ss"),
                    datetime = d,
                    upload = upload,
                    filename=file
                   
                };
                db.Insert(a);
            }
            else
            {
                Biodata_db b = new Biodata_db
                {
                    Id = mid,
                    uid = Userid,
                    access_token = "",
                    measure_datetime = d1,
                    ir_hight = irh,
                    ir_low = irl,
                    ppg_hight = ppgh,
                    ppg_low = ppgl,
                    ecg_hight = ecgh,
                    ecg_low = ecgl,
                    sql_datetime = d.ToString("yyyy-MM-dd HH:mm:ss"),
                    datetime = d,
                    upload = upload,
                    filename = file

                };
                db.Update(b);
            }
        }
        /// <summary>
        /// Same insert-or-update rule on mid as SaveSqlite_biodata; the four readings are stored as
        /// given, as strings, and parsed only by GetSqlite_healthdata.
        /// </summary>
        public static void SaveSqlite_healthdata(DateTime d, int mid, string file, string hr, string spo2, string sys, string dia, bool upload)
        {
            string d1 = d.ToString("yyyy/MM/dd HH:mm:ss");
            if (mid == 0)
            {
                HealthData_db a = new HealthData_db
                {
                    uid = Userid,
                    access_token = "",
                    measure_datetime = d1,
                    HR = hr,
                    SP02 = spo2,
                    SYS = sys,
                    DIA = dia,
                    sql_datetime = d.ToString("yyyy-MM-dd HH:mm:ss"),
                    datetime = d,
                    upload = upload,
                    filename = file
                };
                db.Insert(a);
            }
            else
            {
                HealthData_db b = new HealthData_db
                {
                    Id = mid,
                    uid = Userid,
                    access_token = "",
                    measure_datetime = d1,
                    HR = hr,
                    SP02 = spo2,
                    SYS = sys,
                    DIA = dia,
                    sql_datetime = d.ToString("yyyy-MM-dd HH:mm:ss"),
                    datetime = d,
                    upload = upload,
                    filename = file
                };
                db.Update(b);
            }

        }
        /// <summary>
        /// Always inserts a new Walklist_db row: step goes into Walk_string and Quality into
        /// Sleep_string, with the day alone in Date_string and the full time in sql_datetime.
        /// Nothing checks for an existing row at the same time, so saving one record twice stores
        /// two rows.
        /// </summary>
        public static void SaveSqlite_walkdata(DateTime d, int step, int Quality, string walk_byte)
        {
            string Dstr = d.ToString("yyyy-MM-dd");
            Walklist_db walkdata_input = new Walklist_db
            {
                uid = Userid,
                Walk_string = step,
                Sleep_string = Quality,
                Walk_byte = walk_byte,
                filename = "null",
                Date_userget = d,
                Date_string = Dstr,
                sql_datetime = d.ToString("yyyy-MM-dd HH:mm:ss")
            };
            db.Insert(walkdata_input);
        }
        public static void SaveSqlite_walkdata_old(DateTime d, int step, int Quality)
        {
        }

    }
}
