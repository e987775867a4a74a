/*
 * SQLite-net table mapping for one health measurement: HR, SP02, SYS and DIA stored as strings
 * beside owner, token, time in string and DateTime forms, an upload flag and a file name, with Id
 * kept in column _id.
 */
namespace Plugin.Selbetia.Ble
{
	using SQLite;
    using System;

    [Table("HealthData_db")]
    public class HealthData_db
    {
        [Column("_id"), PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string uid { get; set; }
        public string access_token { get; set; }
        public string measure_datetime { get; set; }
        public string HR { get; set; }
        public string SP02 { get; set; }
        public string SYS { get; set; }
        public string DIA { get; set; }
        public DateTime datetime { get; set; }
        public string sql_datetime { get; set; }
        public bool upload { get; set; }
        public string filename { get; set; }
    }

}
