/*
 * Names the ways the program can run; unknown, being zero, is the default value.
 */
namespace g
{
	public enum app_run_type_enum
	{
		unknown,
		console,
		form,
		win_service,
	}
}
