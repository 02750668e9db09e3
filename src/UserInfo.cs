/*
 * Holds a user's id, username and role as settable properties.
 */
namespace TALDEZA.LanteTro
{
	public class UserInfo
	{
		public int id { get; set; }
		public string username { get; set; }
		public CoreManagerRoles role { get; set; }
	}
}
