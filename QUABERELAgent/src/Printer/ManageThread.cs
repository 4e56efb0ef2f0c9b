/*
 * Plain data holder pairing a thread object with two integer numbers and a timestamp, with no
 * behavior of its own.
 */
namespace QUABEREL.Printer {
    internal class ManageThread
	{
		public int ThreadNumber;
		public int DeviceNumber;
		public System.Threading.Thread ThreadItem;
		public System.DateTime ThreadStart;
	}
}
