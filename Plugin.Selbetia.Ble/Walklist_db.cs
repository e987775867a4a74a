/*
 * SQLite-net table mapping for walk list rows; Id auto-increments in column _id, Walk_string and
 * Sleep_string hold integers and Walk_byte a string, as declared.
 */
namespace Plugin.Selbetia.Ble
{
	using SQLite;
    using System;

    [Table("Walklist_db")]
    public class Walklist_db
    {
        [Column("_id"), AutoIncrement, PrimaryKey]
        public int Id { get; set; }
        public string uid { get; set; }
        public int Walk_string { get; set; }
        public string Walk_byte { get; set; }
        public int Sleep_string { get; set; }
        public string filename { get; set; }
        public DateTime Date_userget { get; set; }
        public string Date_string { get; set; }
        public string sql_datetime { get; set; }
    }

}
