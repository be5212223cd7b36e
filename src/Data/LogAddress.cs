using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Messenger.Data
{
	public class LogAddress : BaseEntity
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		[StringLength(200)]
		public string Address { get; set; }
		/// <summary>
		/// UserName is only carried in memory and has no database column.
		/// </summary>
		[NotMapped]
		public string UserName { get; set; }
	}
}
