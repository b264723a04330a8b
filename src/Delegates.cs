/*
 * Event signatures; an item change carries a state and the property's name.
 */
namespace Controller
{
	public delegate void InitializationFinished();

	public delegate void DrivesUpdated();

	public delegate void ItemChangedEvent(bool state, string propertyName);
}
