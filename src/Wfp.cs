/*
 * Installs block filters in the Windows Filtering Platform through fwpuclnt.dll, using structs
 * laid out like its native ones. Block builds one filter per port group at the outbound connect
 * layer, and BlockForward builds one filter at the forwarding layer. Both hand lists of Cond to
 * Apply, which opens a dynamic session, adds a fresh sublayer, marshals each list into unmanaged
 * memory and adds the filters. The engine handle is the only state, and Apply closes it first, so
 * each call replaces all filters installed earlier.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace GamerRadar
{
	/// <summary>
	/// Drops outbound traffic to the given sets of servers with a dynamic WFP filter,
	/// which is removed when the engine handle is closed.
	/// </summary>
	class Wfp : IDisposable
	{
		const uint SessionDynamic = 0x00000001;
		const uint AuthnWinNt = 10;
		const uint TypeUInt32 = 3;
		const uint TypeV4Mask = 0x100;
		const uint MatchEqual = 0;
		const uint ActionBlock = 0x00001001;
		const uint TypeUInt8 = 1;
		const uint TypeUInt16 = 2;

		static readonly Guid LayerConnectV4 = new Guid ("c38d57d1-05a7-4c33-904f-7fbceee60e82");
		static readonly Guid RemoteAddress = new Guid ("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
		static readonly Guid LayerForwardV4 = new Guid ("a82acc24-4ee1-4ee1-b465-fd1d25cb10a4");
		static readonly Guid SourceAddress = new Guid ("ae96897e-2e94-4bc9-b313-b27ee80e574d");
		static readonly Guid DestinationAddress = new Guid ("2d79133b-b390-45c6-8699-acaceaafed33");
		static readonly Guid Protocol = new Guid ("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
		static readonly Guid RemotePort = new Guid ("c35a604d-d22b-4e1a-91b4-68f674ee674b");

		/// <summary>
		/// Always added to the port-0 filter in Block, even when nets is empty.
		/// </summary>
		public static readonly IPAddress Probe = IPAddress.Parse ("192.0.2.1");

		[StructLayout (LayoutKind.Sequential, Pack = 8)]
		struct Session
		{
			public Guid sessionKey;
			public DisplayData displayData;
			public uint flags;
			public uint txnWaitTimeout;
			public uint processId;
			public IntPtr sid;
			public IntPtr username;
			public int kernelMode;
		}

		[StructLayout (LayoutKind.Sequential, Pack = 8)]
		struct DisplayData
		{
			[MarshalAs (UnmanagedType.LPWStr)]
			public string name;
			[MarshalAs (UnmanagedType.LPWStr)]
			public string description;
		}

		[StructLayout (LayoutKind.Sequential, Pack = 8)]
		struct SubLayer
		{
			public Guid key;
			public DisplayData displayData;
			public uint flags;
			public IntPtr providerKey;
			public ByteBlob providerData;
			public ushort weight;
		}

		[StructLayout (LayoutKind.Sequential, Pack = 8)]
		struct Filter
		{
			public Guid key;
			public DisplayData displayData;
			public uint flags;
			public IntPtr providerKey;
			public ByteBlob providerData;
			public Guid layerKey;
			public Guid subLayerKey;
			public Value weight;
			public uint numConditions;
			/// <summary>
			/// Points to numConditions Condition structs written by Apply, or is zero when there
			/// are none.
			/// </summary>
			public IntPtr conditions;
			public Action action;
			public ulong context1;
			public ulong context2;
			public IntPtr reserved;
			public ulong filterId;
			public Value effectiveWeight;
		}

		[StructLayout (LayoutKind.Sequential, Pack = 8)]
		struct ByteBlob
		{
			public uint size;
			public IntPtr data;
		}

		[StructLayout (LayoutKind.Sequential, Pack = 8)]
		struct Condition
		{
			public Guid fieldKey;
			public uint matchType;
			public Value value;
		}

		[StructLayout (LayoutKind.Sequential, Pack = 8)]
		struct Value
		{
			/// <summary>
			/// The type decides how value is read: inline for the uint8, uint16 and uint32 kinds
			/// used here, or as a pointer to an address-and-mask pair for TypeV4Mask.
			/// </summary>
			public uint type;
			public IntPtr value;
		}

		[StructLayout (LayoutKind.Sequential, Pack = 8)]
		struct Action
		{
			public uint type;
			public Guid filterType;
		}

		[DllImport ("fwpuclnt.dll", CharSet = CharSet.Unicode)]
		static extern uint FwpmEngineOpen0 (string server, uint authn, IntPtr identity, ref Session session, out IntPtr engine);
		[DllImport ("fwpuclnt.dll")]
		static extern uint FwpmEngineClose0 (IntPtr engine);
		[DllImport ("fwpuclnt.dll")]
		static extern uint FwpmSubLayerAdd0 (IntPtr engine, ref SubLayer layer, IntPtr sd);
		[DllImport ("fwpuclnt.dll")]
		static extern uint FwpmFilterAdd0 (IntPtr engine, ref Filter filter, IntPtr sd, out ulong id);

		/// <summary>
		/// Reports the marshalled size of four native structs on one line, such as "session=...
		/// sublayer=... condition=... filter=...".
		/// </summary>
		public static string Sizes ()
		{
			return "session=" + Marshal.SizeOf (typeof (Session)) + " sublayer=" + Marshal.SizeOf (typeof (SubLayer))
				+ " condition=" + Marshal.SizeOf (typeof (Condition)) + " filter=" + Marshal.SizeOf (typeof (Filter));
		}

		/// <summary>
		/// Zero while no session is open; Clear resets it after closing.
		/// </summary>
		IntPtr engine = IntPtr.Zero;

		/// <summary>
		/// Any non-zero status throws, naming the step and the code as eight hex digits.
		/// </summary>
		static void Check (uint code, string step)
		{
			if (code != 0)
				throw new Exception (step + " 0x" + code.ToString ("X8"));
		}

		static uint HostOrder (IPAddress ip)
		{
			byte[] b = ip.GetAddressBytes ();
			return ((uint) b[0] << 24) | ((uint) b[1] << 16) | ((uint) b[2] << 8) | b[3];
		}

		/// <summary>Blocks the probe address and each network; a network with a port is blocked only for UDP to that port.</summary>
		public void Block (IList<Net> nets)
		{
			// One condition list per port, so each port becomes one filter; port 0 means any
			// protocol and port.
			var groups = new SortedDictionary<int, List<Cond>> ();
			groups[0] = new List<Cond> { new Cond { Field = RemoteAddress, Addr = HostOrder (Probe), Prefix = 32 } };
			foreach (var net in nets) {
				if (!groups.ContainsKey (net.Port))
					groups[net.Port] = new List<Cond> ();
				groups[net.Port].Add (new Cond { Field = RemoteAddress, Addr = HostOrder (net.Ip), Prefix = net.Prefix });
			}
			var filters = new List<List<Cond>> ();
			foreach (var pair in groups) {
				if (pair.Key != 0) {
					pair.Value.Add (new Cond { Field = Protocol, Addr = 17, Type = TypeUInt8 });
					pair.Value.Add (new Cond { Field = RemotePort, Addr = (uint) pair.Key, Type = TypeUInt16 });
				}
				filters.Add (pair.Value);
			}
			Apply (LayerConnectV4, filters);
		}

		/// <summary>Blocks forwarding to each destination from the given clients, or from all if the source is null.</summary>
		public void BlockForward (IPAddress source, IList<Net> destinations)
		{
			// Destinations form one OR group; the optional source narrows all of them.
			var conditions = new List<Cond> ();
			foreach (var net in destinations)
				conditions.Add (new Cond { Field = DestinationAddress, Addr = HostOrder (net.Ip), Prefix = net.Prefix });
			if (source != null)
				conditions.Add (new Cond { Field = SourceAddress, Addr = HostOrder (source), Prefix = 32 });
			Apply (LayerForwardV4, new List<List<Cond>> { conditions });
		}

		void Apply (Guid layerKey, List<List<Cond>> filters)
		{
			// Closing the old handle first drops the previous dynamic filters, so only this call's
			// filters remain.
			Clear ();
			var session = new Session ();
			session.displayData = new DisplayData { name = "GamerRadar", description = "Game server filter" };
			session.flags = SessionDynamic;
			Check (FwpmEngineOpen0 (null, AuthnWinNt, IntPtr.Zero, ref session, out engine), "open");
			int size = Marshal.SizeOf (typeof (Condition));
			var blocks = new List<IntPtr> ();
			try {
				var layer = new SubLayer ();
				layer.key = Guid.NewGuid ();
				layer.displayData = new DisplayData { name = "GamerRadar", description = "Game server filter" };
				// Each Apply makes a new sublayer with a random key, so the ones from earlier
				// sessions never collide.
				layer.weight = 0x8000;
				Check (FwpmSubLayerAdd0 (engine, ref layer, IntPtr.Zero), "sublayer");
				foreach (var conditions in filters) {
					IntPtr buffer = IntPtr.Zero;
					// A list with no conditions leaves the buffer zero and numConditions at zero.
					if (conditions.Count > 0) {
						buffer = Marshal.AllocHGlobal (size * conditions.Count);
						blocks.Add (buffer);
					}
					for (int i = 0; i < conditions.Count; i++) {
						var condition = new Condition ();
						condition.fieldKey = conditions[i].Field;
						condition.matchType = MatchEqual;
						// Protocol and port values and /32 addresses fit inline in the value
						// field; shorter prefixes need a separate address-and-mask block.
						if (conditions[i].Type != 0) {
							condition.value = new Value { type = conditions[i].Type, value = new IntPtr (conditions[i].Addr) };
						} else if (conditions[i].Prefix >= 32) {
							condition.value = new Value { type = TypeUInt32, value = new IntPtr (conditions[i].Addr) };
						} else {
							uint mask = (uint) (conditions[i].Prefix == 0 ? 0 : -1 << (32 - conditions[i].Prefix));
							IntPtr item = Marshal.AllocHGlobal (8);
							blocks.Add (item);
							Marshal.WriteInt32 (item, 0, (int) (conditions[i].Addr & mask));
							Marshal.WriteInt32 (item, 4, (int) mask);
							condition.value = new Value { type = TypeV4Mask, value = item };
						}
						// The memory is freshly allocated, so there is no old structure to
						// release.
						Marshal.StructureToPtr (condition, new IntPtr (buffer.ToInt64 () + i * size), false);
					}
					var filter = new Filter ();
					filter.displayData = new DisplayData { name = "GamerRadar block", description = "Blocked game servers" };
					filter.layerKey = layerKey;
					filter.subLayerKey = layer.key;
					filter.numConditions = (uint) conditions.Count;
					filter.conditions = buffer;
					filter.action = new Action { type = ActionBlock };
					ulong id;
					Check (FwpmFilterAdd0 (engine, ref filter, IntPtr.Zero, out id), "filter");
				}
			} catch {
				// Closing the handle on failure drops the sublayer and any filters already added
				// in this session.
				Clear ();
				throw;
			} finally {
				// Freed only after every FwpmFilterAdd0 call that read these blocks has returned,
				// on success or failure.
				foreach (var block in blocks)
					Marshal.FreeHGlobal (block);
			}
		}

		public void Clear ()
		{
			if (engine != IntPtr.Zero) {
				// The close status is ignored, and the handle is reset either way.
				FwpmEngineClose0 (engine);
				engine = IntPtr.Zero;
			}
		}

		public void Dispose ()
		{
			Clear ();
		}

		[StructLayout (LayoutKind.Sequential)]
		struct Cond
		{
			/// <summary>
			/// Addr holds an address in host order, or a protocol or port number when Type is set.
			/// Type 0 marks an address condition shaped by Prefix.
			/// </summary>
			public Guid Field;
			public uint Addr;
			public int Prefix;
			public uint Type;
		}
	}
}
