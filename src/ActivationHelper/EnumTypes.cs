namespace MelsaVex.Provider.ActivationHelper
{
	/// <summary>
	/// Defines Activation result enumerations...
	/// </summary>
	public enum enumActivationResult
	{
		/// <summary>
		/// Any result other than Successful or Failed ends a master round without changing the
		/// task.
		/// </summary>
		NotStart,
		Successful,
		Failed
	}

	public enum enumLockResult
	{
		/// <summary>
		/// Available means the caller now holds the lock.
		/// </summary>
		Available,
		InUse
	}
}
