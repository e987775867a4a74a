/*
 * SQLite-net table mapping for one stored biodata record: owner and token strings, measurement
 * time in string and DateTime forms, an upload flag, a file name, and ir, ppg and ecg samples each
 * split into hight and low byte-array columns.
 */
namespace Plugin.Selbetia.Ble
{
	using SQLite;
    using System;

    [Table("Biodata_db")]
    public class Biodata_db
    {
        [Column("_id"), PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string uid { get; set; }
        public string access_token { get; set; }
        public string measure_datetime { get; set; }
        public DateTime datetime { get; set; }
        public string sql_datetime { get; set; }
        public bool upload { get; set; }
        public string filename { get; set; }
        public byte[] ir_hight { get; set; }
        public byte[] ir_low { get; set; }
        public byte[] ppg_hight { get; set; }
        public byte[] ppg_low { get; set; }
        public byte[] ecg_hight { get; set; }
        public byte[] ecg_low { get; set; }
    }

}
