/*
 * Kinds of optimizer item, given to each item as its Type; zero is Indexing.
 */
namespace Controller.Model.Enums
{
	public enum OptimizerItemType
	{
		Indexing,
		DriveOptimization,
		Prefetch,
		Timestamp,
		Hibernate,
		Fastboot,
		ThumbnailCache,
		KernelSwapping,
		BootDefrag,
		EventLogging,
		UserTracking,
		SystemRestore,
		ShortNameCreation,
		TrimFunction,
		AhciSetting
	}
}
