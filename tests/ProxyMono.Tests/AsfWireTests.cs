/*
 * Round-trip tests for the ASF wire format. AsfDataWriter writes messages into a MemoryStream, and
 * ReadBack hands those bytes to AsfDataReader in fixed-size pieces. RecordingAsfHandler logs every
 * callback it gets into one ordered list. Each test walks that list in write order, checks message
 * types and fields, and ends with Assert.Empty or an exact count, so an extra or missing message
 * fails it. Small piece sizes make the reader resume headers and fields cut across calls. The last
 * test round-trips PrxSessionParameters through BinaryWriter and BinaryReader and checks that
 * reading consumes exactly the bytes written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Proxy.Mono.Transport.PrxNetClient;
using Proxy.Mono.Transport.PrxNetClient.Asf;
using Xunit;

namespace ProxyMono.Tests
{
	/// <summary>
	/// Records every message AsfDataReader hands on, in order.
	/// </summary>
	class RecordingAsfHandler : IAsfMessagesAndDataHandler
	{
		/// <summary>
		/// Holds, in callback order, one of three things: the typed message object, a string marker
		/// for a callback that carries no message, or a boxed int giving a data block's length.
		/// Tests tell them apart by type.
		/// </summary>
		public readonly List<object> Messages = new List<object>();
		/// <summary>
		/// Concatenates every data payload, so a test can compare it with the bytes it sent however
		/// the writer cut them into blocks.
		/// </summary>
		public readonly MemoryStream Data = new MemoryStream();
		void Got(object message) { Messages.Add(message); }
		/// <summary>
		/// Logs the block's length rather than its bytes, so a test can check how the data was
		/// split; the bytes themselves go to Data.
		/// </summary>
		public Task OnDataMessage(byte[] dataMessage) { Data.Write(dataMessage, 0, dataMessage.Length); Got(dataMessage.Length); return Task.CompletedTask; }
		public void OnSysFyiEndOfSession() { Got("EndOfSession"); }
		public void OnSysFyiKeepAlive() { Got("KeepAlive"); }
		public Task OnSysFyiTls() { Got("FyiTls"); return Task.CompletedTask; }
		public Task OnSysReqTls() { Got("ReqTls"); return Task.CompletedTask; }
		public void OnAsfTick(ASF_TICK m) { Got(m); }
		public void OnAsfTime(ASF_TIME m) { Got(m); }
		public void OnMediumChange(ASF_MEDIUM_CHANGE m) { Got(m); }
		public void OnMediumControlFyiActualProtocol(ASF_MED_FYI_ACTUAL_PROTOCOL m) { Got(m); }
		public void OnMediumControlFyiActualScreenParameters(ASF_MED_FYI_ACTUALSCREENPARAMETERS m) { Got(m); }
		public void OnMediumControlFyiControlIdGuid(ASF_MED_FYI_CONTROLID_GUID m) { Got(m); }
		public void OnMediumControlFyiControlIdI64(ASF_MED_FYI_CONTROLID_I64 m) { Got(m); }
		public void OnMediumControlFyiMetadata(ASF_MED_FYI_METADATA m) { Got(m); }
		public void OnMediumControlFyiScreenComplete(ASF_MED_FYI_SCREENCOMPLETE m) { Got(m); }
		public void OnMediumControlFyiScreenResolution(ASF_MED_FYI_SCREENRESOLUTION m) { Got(m); }
		public void OnMediumControlFyiShowMessage(ASF_MED_FYI_SHOWMESSAGE m) { Got(m); }
		public void OnMediumControlReqStart(ASF_MEDIUM_REQ_START m) { Got(m); }
		public void OnMediumControlReqStop(ASF_MEDIUM_REQ_STOP m) { Got(m); }
		public void OnMediumControlRestrictRights(ASF_MED_RESTRICT_RIGHTS m) { Got(m); }
		public void OnMediumControlRestrictRightsExtended(ASF_MED_RESTRICT_RIGHTS_EXTENDED m) { Got(m); }
		public void OnMediumControlSetCompression(ASF_PAYLOAD_SET_COMPRESSION m) { Got(m); }
		public void OnMediumRequestAutocheckpoint(ASF_MED_REQ_AUTOCHECKPOINT m) { Got(m); }
		public void OnMediumRequestCommand(ASF_MED_REQ_COMMAND m) { Got(m); }
		public void OnMediumRequestGrantControl(ASF_MED_REQ_GRANTCONTROL m) { Got(m); }
		public void OnMediumRequestReleaseControl(ASF_MEDIUM_CONTROL m) { Got(m); }
		public void OnMediumRequestScreenparameters(ASF_MED_REQ_SCREENPARAMETERS m) { Got(m); }
		public void OnMediumStart(ASF_MEDIUM_START m) { Got(m); }
		public void OnMediumStop(ASF_MEDIUM_STOP m) { Got(m); }
		public void OnSysFyiAcp(ASF_FYI_ACP m) { Got(m); }
		public void OnSysFyiActiveIdGuid(ASF_FYI_ACTIVEID_GUID m) { Got(m); }
		public void OnSysFyiActiveIdI64(ASF_FYI_ACTIVEID_I64 m) { Got(m); }
		public void OnSysFyiAppOptions(ASF_FYI_APPOPTIONS m) { Got(m); }
		public void OnSysFyiAppSinkAttached(ASF_FYI_APPSINKATTACHED m) { Got(m); }
		public void OnSysFyiApplications(ASF_FYI_APPLICATIONS m) { Got(m); }
		public void OnSysFyiConnectProgress(ASF_FYI_CONNECTPROGRESS m) { Got(m); }
		public void OnSysFyiErrorCode(ASF_FYI_ERRORCODE m) { Got(m); }
		public void OnSysFyiNonFatalError(ASF_FYI_NONFATALERROR m) { Got(m); }
		public void OnSysFyiSessionLength(ASF_FYI_SESSIONLENGTH m) { Got(m); }
		public void OnSysFyiTrialInformation(ASF_FYI_TRIALINFORMATION m) { Got(m); }
		public void OnSysFyiUserId(ASF_FYI_USER_ID m) { Got(m); }
		public void OnSysFyiUserIdEx(ASF_FYI_USER_ID_EX m) { Got(m); }
		public void OnSysFyiVersion(ASF_FYI_VERSION m) { Got(m); }
		public void OnSysFyiVersionDetail(ASF_FYI_VERSIONDETAIL m) { Got(m); }
		public void OnSysFyiViewerEnteredJointGuid(ASF_FYI_VIEWER_ENTERED_JOINT_GUID m) { Got(m); }
		public void OnSysFyiViewerEnteredJointI64(ASF_FYI_VIEWER_ENTERED_JOINT_I64 m) { Got(m); }
		public void OnSysFyiViewerLeftJointGuid(ASF_FYI_VIEWER_ENTERED_JOINT_GUID m) { Got(m); }
		public void OnSysFyiViewerLeftJointI64(ASF_FYI_VIEWER_ENTERED_JOINT_I64 m) { Got(m); }
		public void OnSysReqAppOptions(ASF_SYS_REQ_APPOPTIONS m) { Got(m); }
		public void OnSysReqApplication(ASF_REQ_APPLICATION m) { Got(m); }
		public void OnSysReqConnect(ASF_REQ_CONNECT m) { Got(m); }
		public void OnSysReqEncryption(ASF_SET_OR_REQ_ENCRYPTION m) { Got(m); }
		public void OnSysReqPauseTime(ASF_REQ_PAUSETIME m) { Got(m); }
		public void OnSysReqResumeTime(ASF_REQ_RESUMETIME m) { Got(m); }
		public void OnSysReqVersionCheck(ASF_REQ_VERSION_CHECK_WITH_STORAGE m) { Got(m); }
		public void OnSysSetEncryption(ASF_SET_OR_REQ_ENCRYPTION m) { Got(m); }
		public void OnSysSetPlayTime(ASF_SET_PLAYTIME m) { Got(m); }
	}

	public class AsfWireTests
	{
		/// <summary>
		/// What the writer wrote, parsed by the reader in pieces of the given size.
		/// </summary>
		static async Task<RecordingAsfHandler> ReadBack(MemoryStream written, int piece)
		{
			var handler = new RecordingAsfHandler();
			var reader = new AsfDataReader(handler);
			// ToArray copies the whole buffer whatever the stream's Position, so the writer's
			// stream need not be rewound first.
			byte[] all = written.ToArray();
			// With 10 bytes and piece 4, ProcessData gets 4, then 4, then 2 bytes. Each call is
			// awaited before the next, so messages reach the handler in stream order even when one
			// is cut across calls.
			for (int i = 0; i < all.Length; i += piece)
				await reader.ProcessData(all.Skip(i).Take(piece).ToArray());
			return handler;
		}

		/// <summary>
		/// Dequeue throws on an empty queue, so a missing message fails the test; Assert.IsType
		/// fails on a wrong type and hands back the cast message for field checks.
		/// </summary>
		static T Next<T>(Queue<object> messages)
		{
			return Assert.IsType<T>(messages.Dequeue());
		}

		/// <summary>
		/// Piece 1 cuts every header and field byte by byte, 7 cuts them at shifting offsets, and
		/// 4096 hands over many messages in one call.
		/// </summary>
		[Theory]
		[InlineData(1)]
		[InlineData(7)]
		[InlineData(4096)]
		public async Task SystemMessagesArriveFieldForField(int piece)
		{
			var stream = new MemoryStream();
			var writer = new AsfDataWriter(stream, true, false);
			Guid wks = Guid.NewGuid(), proc = Guid.NewGuid();
			// Only the interoperability IDs come from the caller; the read-back clientVersion 10
			// and minVersion 8 are filled in by the writer.
			writer.SendSysReqVersionCheck(new ushort[] { 99, 7 });
			writer.SendSysFyiVersion(9);
			writer.SendSysFyiAcp(1252);
			// The last argument is null, and it reads back as an empty ProgramName, which the
			// assertion below relies on.
			writer.SendSysFyiUserIdEx("Ada Lovelace", wks, proc, null);
			writer.SendSysReqApplication("cRC2");
			writer.SendSysFyiAppSinkAttached("cRC2");
			writer.SendSysFyiErrorCode(unchecked((int)0xC004C00A));
			// true reads back as flags 1.
			writer.SendSysReqEncryption(true);
			// Two options with payloads of different lengths, four bytes and two, check that the
			// reader keeps their boundaries. BitConverter writes 5u in machine byte order, and
			// BitConverter.ToUInt32 below reads it the same way.
			writer.SendSysReqAppOptions(new[] { new APPOPTION { AppOptionId = 0x20, AppOptionData = BitConverter.GetBytes(5u) }, new APPOPTION { AppOptionId = 7, AppOptionData = new byte[] { 1, 0 } } });
			// Awaited, so the keep-alive goes out after the earlier messages and before the TLS
			// request.
			await writer.SendKeepAliveAsync();
			writer.SendSysReqTLS();
			// A queue lets Next consume the messages strictly in the order they were written.
			var messages = new Queue<object>((await ReadBack(stream, piece)).Messages);

			var check = Next<ASF_REQ_VERSION_CHECK_WITH_STORAGE>(messages);
			Assert.Equal(new ushort[] { 10, 8, 99, 7 }, new[] { check.clientVersion, check.minVersion, check.interoperabilityIDs[0], check.interoperabilityIDs[1] });
			Assert.Equal(9, Next<ASF_FYI_VERSION>(messages).version);
			Assert.Equal(1252u, Next<ASF_FYI_ACP>(messages).acp);
			var user = Next<ASF_FYI_USER_ID_EX>(messages);
			Assert.Equal(("Ada Lovelace", "", wks, proc), (user.DisplayName, user.ProgramName, user.workstationId, user.processId));
			Assert.Equal("cRC2", Next<ASF_REQ_APPLICATION>(messages).AppName);
			Assert.Equal("cRC2", Next<ASF_FYI_APPSINKATTACHED>(messages).Application);
			Assert.Equal(unchecked((int)0xC004C00A), Next<ASF_FYI_ERRORCODE>(messages).ecode);
			Assert.Equal(1, Next<ASF_SET_OR_REQ_ENCRYPTION>(messages).flags);
			var options = Next<ASF_SYS_REQ_APPOPTIONS>(messages).GetAppOptions();
			Assert.Equal(new uint[] { 0x20, 7 }, options.Select(o => o.AppOptionId));
			Assert.Equal(5u, BitConverter.ToUInt32(options[0].AppOptionData, 0));
			Assert.Equal(new byte[] { 1, 0 }, options[1].AppOptionData);
			// Callbacks without a message were logged as strings, so they are dequeued and
			// compared directly.
			Assert.Equal("KeepAlive", messages.Dequeue());
			Assert.Equal("ReqTls", messages.Dequeue());
			// Nothing may follow the TLS request; any extra callback would be left in the queue.
			Assert.Empty(messages);
		}

		/// <summary>
		/// Piece size 3 splits these medium messages in the middle of their headers and fields.
		/// </summary>
		[Fact]
		public async Task MediumMessagesTimeAndTickArriveFieldForField()
		{
			var stream = new MemoryStream();
			var writer = new AsfDataWriter(stream, true, false);
			writer.SendMediumStart(MediumType.MEDIUM_SCREENDISPLAY);
			writer.SendMediumControlSetCompression(MediumType.MEDIUM_SCREENDISPLAY, CompressionType.ZLIB, 9);
			writer.SendMediumControlReqStart(MediumType.MEDIUM_INPUTCONTROL, 162);
			writer.SendSysFyiShowMessage(MediumType.MEDIUM_SCREENDISPLAY, 0x1001, 2, "Hello, viewer");
			// Only the first two bytes of the command's data are checked below, since its data
			// array may be longer.
			writer.SendMediumControlReqCommandBlank(true);
			writer.SendMediumControlReqGrantControl(MediumType.MEDIUM_USER_INPUT, true);
			writer.SendMediumControlReqReleaseControl(MediumType.MEDIUM_USER_INPUT);
			// SendMessage takes a ready-built struct, so the caller sets the opcode itself.
			writer.SendMessage(new ASF_TIME { opcode = Opcode.ASFMSG_TIME, dwMilliseconds = 123456 });
			writer.SendMessage(new ASF_TICK { opcode = Opcode.ASFMSG_TICK, deltaHundreths = 25 });
			writer.SendMediumControlReqStop(MediumType.MEDIUM_INPUTCONTROL);
			writer.SendMediumStop(MediumType.MEDIUM_SCREENDISPLAY);
			var messages = new Queue<object>((await ReadBack(stream, 3)).Messages);

			Assert.Equal(MediumType.MEDIUM_SCREENDISPLAY, Next<ASF_MEDIUM_START>(messages).med.medium);
			var compression = Next<ASF_PAYLOAD_SET_COMPRESSION>(messages);
			Assert.Equal((MediumType.MEDIUM_SCREENDISPLAY, CompressionType.ZLIB, 9u), (compression.medctl.medium, compression.idAlgorithm, compression.dwOptions));
			var start = Next<ASF_MEDIUM_REQ_START>(messages);
			Assert.Equal((MediumType.MEDIUM_INPUTCONTROL, (ushort)162), (start.medctl.medium, start.wProtocolVersion));
			var show = Next<ASF_MED_FYI_SHOWMESSAGE>(messages);
			Assert.Equal((0x1001u, (ushort)2, "Hello, viewer"), (show.info, show.count, show.Message));
			var command = Next<ASF_MED_REQ_COMMAND>(messages);
			Assert.Equal(new byte[] { 7, 1 }, command.data.Take(2));
			var grant = Next<ASF_MED_REQ_GRANTCONTROL>(messages);
			Assert.Equal((MediumType.MEDIUM_USER_INPUT, 1u), (grant.medctl.medium, grant.flags));
			// The release request is delivered as a plain ASF_MEDIUM_CONTROL and is told apart by
			// its subcode, not by a type of its own.
			var release = Next<ASF_MEDIUM_CONTROL>(messages);
			Assert.Equal((MEDIUM_CONTROL_SUBCODE.SUBCODE_MED_REQ_RELEASECONTROL, MediumType.MEDIUM_USER_INPUT), (release.subcode, release.medium));
			Assert.Equal(123456u, Next<ASF_TIME>(messages).dwMilliseconds);
			Assert.Equal(25, Next<ASF_TICK>(messages).deltaHundreths);
			Assert.Equal(MediumType.MEDIUM_INPUTCONTROL, Next<ASF_MEDIUM_REQ_STOP>(messages).medctl.medium);
			Assert.Equal(MediumType.MEDIUM_SCREENDISPLAY, Next<ASF_MEDIUM_STOP>(messages).med.medium);
			Assert.Empty(messages);
		}

		/// <summary>
		/// A seeded Random gives the same 1000 bytes on each run. The 600-byte send arrives as
		/// blocks of 240, 240 and 120, so the writer cuts data at 240 bytes. The ACP message
		/// follows, then the 400-byte send in blocks of at most 240. Handler.Data must still equal
		/// all 1000 bytes in order, so the reader joins data blocks across the control message
		/// between them. Piece 100 also cuts the block headers.
		/// </summary>
		[Fact]
		public async Task DataLongerThanOneBlockArrivesWholeAndInOrder()
		{
			var stream = new MemoryStream();
			var writer = new AsfDataWriter(stream, true, false);
			var data = new byte[1000];
			new Random(1).NextBytes(data);
			await writer.SendDataAsync(data, 0, 600);
			writer.SendSysFyiAcp(1252);
			await writer.SendDataAsync(data, 600, 400);
			var handler = await ReadBack(stream, 100);
			Assert.Equal(data, handler.Data.ToArray());
			// The first three entries are the block lengths of the 600-byte send: 240 + 240 + 120
			// = 600.
			Assert.Equal(new object[] { 240, 240, 120 }, handler.Messages.Take(3));
			Assert.IsType<ASF_FYI_ACP>(handler.Messages[3]);
			// Every entry after the ACP message is a data length of at most 240; the Data check
			// above makes them add up to 400.
			Assert.True(handler.Messages.Skip(4).All(m => m is int length && length <= 240));
		}

		/// <summary>
		/// Piece 1 delivers the zero length byte in a call of its own, while 4096 delivers both
		/// messages in one call.
		/// </summary>
		[Theory]
		[InlineData(1)]
		[InlineData(4096)]
		public async Task AControlMessageWithNoPayloadLeavesTheNextOneWhole(int piece)
		{
			var stream = new MemoryStream();
			// Two raw bytes, the INDEX opcode and a zero, put a control message with an empty
			// payload ahead of the ACP message.
			stream.Write(new byte[] { (byte)Opcode.ASFMSG_INDEX, 0 }, 0, 2);
			new AsfDataWriter(stream, true, false).SendSysFyiAcp(1252);
			var messages = (await ReadBack(stream, piece)).Messages;
			// Assert.Single shows that the empty INDEX message produced no callback and took none
			// of the ACP message's bytes.
			Assert.Equal(1252u, Assert.IsType<ASF_FYI_ACP>(Assert.Single(messages)).acp);
		}

		/// <summary>
		/// An empty name and a two-character one check that the name is written and read back
		/// correctly, including when it has length zero.
		/// </summary>
		[Theory]
		[InlineData("")]
		[InlineData("ab")]
		public void SessionParametersReadBackAsWritten(string name)
		{
			var stream = new MemoryStream();
			var writer = new BinaryWriter(stream);
			var written = new PrxSessionParameters(7, name, 64);
			written.Serialize(writer);
			// BinarySize must equal the number of bytes Serialize actually wrote.
			Assert.Equal(written.BinarySize, stream.Length);
			// A marker after the parameters: reading it back intact below proves the reading
			// constructor consumed exactly the serialized bytes, no more and no fewer.
			writer.Write(0x1234u);
			// Rewinds so the reader starts at the first serialized byte.
			stream.Position = 0;
			var reader = new BinaryReader(stream);
			var read = new PrxSessionParameters(reader);
			Assert.Equal((7u, 64u, name), (read.Capabilities, read.SigBufferSize, read.PackageName));
			Assert.Equal(0x1234u, reader.ReadUInt32());
		}
	}
}
