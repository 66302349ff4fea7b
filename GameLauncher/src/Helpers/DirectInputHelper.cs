/*
 * Lists attached DirectInput game controllers and reads one chosen controller's joystick state by
 * calling dinput8.dll COM interfaces through their vtable slots. DirectInputNative makes the raw
 * calls: it creates an IDirectInput8W, enumerates game-controller devices from each
 * DIDEVICEINSTANCEW, and decodes a 272-byte DIJOYSTATE2 buffer into a DeviceState.
 * DirectInputHelper turns the enumeration into a deduplicated name list. It also records each
 * name's device type in a dictionary shared under a lock, so later calls can filter out gamepads.
 * DirectInputDeviceState finds a device by its cleaned name, sets the data format and cooperative
 * level, and acquires it; GetState stays null until a Poll succeeds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace GameLauncher.Helpers;

/// <summary>
/// DIJOYSTATE2 的一次读数。轴为 0..65535，POV 居中为 -1，否则为百分之一度；Buttons 为 128 个按键。
/// </summary>
public struct DeviceState
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public int RX { get; set; }
    public int RY { get; set; }
    public int RZ { get; set; }
    public int Slider0 { get; set; }
    public int Slider1 { get; set; }
    public int POV0 { get; set; }
    public int POV1 { get; set; }
    public int POV2 { get; set; }
    public int POV3 { get; set; }
    public bool[]? Buttons { get; set; }
}

/// <summary>
/// 通过 dinput8.dll（IDirectInput8W）枚举游戏控制器。设备名与 ConfigService 保存的一致：只保留可打印 ASCII。
/// </summary>
public static class DirectInputHelper
{
    private const int DI8DEVTYPE_GAMEPAD = 0x15;
    /// <summary>
    /// Maps each cleaned name seen by EnumerateDevices to the dwDevType last recorded for it.
    /// Entries are only added or overwritten, so a name from an earlier enumeration keeps its type
    /// after the device goes away. Access is guarded by locking the dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, int> LastDeviceTypes = new(StringComparer.Ordinal);

    /// <summary>已连接的游戏控制器名称（按枚举顺序、去重）。</summary>
    public static List<string> EnumerateDevices()
    {
        var names = new List<string>();
        // The native enumeration runs before the lock is taken, so
        // IsExcludedFromWheelPedalsShifterSelectors callers wait only for the short dictionary
        // update.
        var devices = DirectInputNative.EnumerateGameControllers();
        lock (LastDeviceTypes)
        {
            foreach (var (name, _, devType) in devices)
            {
                // Names left empty after cleaning are dropped. For duplicate names only the first
                // device is kept, and the type recorded is that first device's type.
                if (string.IsNullOrEmpty(name) || names.Contains(name))
                    continue;
                names.Add(name);
                LastDeviceTypes[name] = devType;
            }
        }
        return names;
    }

    /// <summary>
    /// DirectInput 报告为手柄（DI8DEVTYPE_GAMEPAD）的设备不出现在方向盘、踏板、排挡选择中，只可作为按键盒。
    /// 依据最近一次枚举的结果；未枚举到的名称不排除。
    /// </summary>
    public static bool IsExcludedFromWheelPedalsShifterSelectors(string name)
    {
        lock (LastDeviceTypes)
        {
            // The device type sits in the low byte of dwDevType, so a value of 0x00010215 masks to
            // 0x15 and is excluded. A name that was never enumerated returns false and stays
            // selectable.
            return LastDeviceTypes.TryGetValue(name, out var devType) && (devType & 0xFF) == DI8DEVTYPE_GAMEPAD;
        }
    }

    /// <summary>
    /// Keeps characters from space (32) to tilde (126) and trims the ends, so "  Wheel™ Pro "
    /// becomes "Wheel Pro". Connect matches names against this cleaned form with an exact ordinal
    /// comparison.
    /// </summary>
    internal static string CleanDeviceName(string deviceName)
    {
        var cleaned = new StringBuilder(deviceName.Length);
        foreach (var c in deviceName)
        {
            if (c >= 32 && c <= 126)
                cleaned.Append(c);
        }
        return cleaned.ToString().Trim();
    }
}

/// <summary>
/// 按名称打开一个 DirectInput 设备（joystick2 数据格式，后台非独占），轮询并保存最近一次读数。
/// </summary>
public sealed class DirectInputDeviceState : IDisposable
{
    /// <summary>
    /// Both COM pointers belong to this instance and are released in Release; IntPtr.Zero means
    /// nothing is held.
    /// </summary>
    private IntPtr _directInput;
    private IntPtr _device;
    /// <summary>
    /// Holds the last successful reading; it is null before the first successful Poll and after
    /// Release.
    /// </summary>
    private DeviceState? _state;

    /// <summary>
    /// First drops anything held from an earlier call, then looks up the instance GUID by exact
    /// ordinal name match. A name that differs in case or spacing is therefore not found, and false
    /// is returned before anything is created.
    /// </summary>
    public bool Connect(string deviceName, IntPtr hwnd)
    {
        Release();
        try
        {
            Guid? instance = null;
            foreach (var (name, guid, _) in DirectInputNative.EnumerateGameControllers())
            {
                if (string.Equals(name, deviceName, StringComparison.Ordinal))
                {
                    instance = guid;
                    break;
                }
            }
            if (instance == null)
                return false;

            // Create throws when DirectInput8Create returns a failing HRESULT instead of returning
            // a null pointer.
            _directInput = DirectInputNative.Create();
            _device = DirectInputNative.CreateDevice(_directInput, instance.Value);
            // Short-circuits, so each setup step runs only if the previous one succeeded; the data
            // format is set before Acquire.
            if (_device == IntPtr.Zero
                || !DirectInputNative.Succeeded(DirectInputNative.SetDataFormat(_device))
                || !DirectInputNative.Succeeded(DirectInputNative.SetCooperativeLevel(_device, hwnd))
                || !DirectInputNative.Succeeded(DirectInputNative.Acquire(_device)))
            {
                Release();
                return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or COMException)
        {
            // This catch also covers a missing dinput8.dll or a missing entry point, which makes a
            // machine without DirectInput look like "no device".
            Release();
            return false;
        }
    }

    /// <summary>读取一次设备状态；设备丢失时重新获取一次。</summary>
    public bool Poll()
    {
        // Returns false until Connect has succeeded.
        if (_device == IntPtr.Zero)
            return false;

        DirectInputNative.Poll(_device);
        var state = DirectInputNative.GetJoystickState(_device, out var hr);
        // Lost or unacquired input gets one Acquire and one retry. Any other error, or a second
        // failure, returns false and keeps the previous reading in _state.
        if (state == null && (hr == DirectInputNative.DIERR_INPUTLOST || hr == DirectInputNative.DIERR_NOTACQUIRED))
        {
            DirectInputNative.Acquire(_device);
            DirectInputNative.Poll(_device);
            state = DirectInputNative.GetJoystickState(_device, out _);
        }
        if (state == null)
            return false;
        _state = state;
        return true;
    }

    /// <summary>
    /// DeviceState is a struct, so the caller gets a copy, but the Buttons array inside it is the
    /// same array as in the stored reading.
    /// </summary>
    public DeviceState? GetState() => _state;

    public void Dispose()
    {
        Release();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases the COM pointers when Dispose was never called; Dispose suppresses this finalizer.
    /// </summary>
    ~DirectInputDeviceState()
    {
        Release();
    }

    /// <summary>
    /// Unacquires the device before releasing it, and releases the device before the DirectInput
    /// object that created it. Each pointer is zeroed after its release, so repeated calls do
    /// nothing further.
    /// </summary>
    private void Release()
    {
        if (_device != IntPtr.Zero)
        {
            DirectInputNative.Unacquire(_device);
            DirectInputNative.ReleaseCom(_device);
            _device = IntPtr.Zero;
        }
        if (_directInput != IntPtr.Zero)
        {
            DirectInputNative.ReleaseCom(_directInput);
            _directInput = IntPtr.Zero;
        }
        _state = null;
    }
}

/// <summary>dinput8.dll 的 COM 调用（按虚表位置），以及在代码中构造的 c_dfDIJoystick2 数据格式。</summary>
internal static class DirectInputNative
{
    /// <summary>
    /// Poll compares against these HRESULTs to decide whether to re-acquire the device.
    /// </summary>
    internal const int DIERR_INPUTLOST = unchecked((int)0x8007001E);
    internal const int DIERR_NOTACQUIRED = unchecked((int)0x8007000C);
    private const int DIRECTINPUT_VERSION = 0x0800;
    private const int DI8DEVCLASS_GAMECTRL = 4;
    private const int DIEDFL_ATTACHEDONLY = 1;
    private const int DIENUM_CONTINUE = 1;
    private const int DISCL_NONEXCLUSIVE = 0x2;
    private const int DISCL_BACKGROUND = 0x8;
    /// <summary>
    /// Byte size of DIJOYSTATE2. The 176 mapped bytes are 32 for axes and sliders, 16 for POVs and
    /// 128 for buttons. The remaining 96 hold the velocity, acceleration and force fields, which
    /// stay unmapped.
    /// </summary>
    private const int JoyState2Size = 272;
    private static readonly Guid IID_IDirectInput8W = new("BF798031-483A-4DA2-AA99-5D64ED369700");

    // 虚表位置：IUnknown 0-2
    private const int SlotRelease = 2;
    private const int SlotCreateDevice = 3;       // IDirectInput8W
    private const int SlotEnumDevices = 4;        // IDirectInput8W
    private const int SlotAcquire = 7;            // IDirectInputDevice8W
    private const int SlotUnacquire = 8;
    private const int SlotGetDeviceState = 9;
    private const int SlotSetDataFormat = 11;
    private const int SlotSetCooperativeLevel = 13;
    private const int SlotPoll = 25;

    /// <summary>
    /// Built on first use and shared by every device. Its unmanaged memory is not freed, so the
    /// pointer stays valid for every later SetDataFormat call.
    /// </summary>
    private static readonly Lazy<IntPtr> JoystickDataFormat = new(BuildJoystickDataFormat);

    [DllImport("dinput8.dll")]
    private static extern int DirectInput8Create(IntPtr hinst, int dwVersion, in Guid riidltf, out IntPtr ppvOut, IntPtr punkOuter);

    /// <summary>
    /// A null module name gives the handle of the running executable, which is passed to
    /// DirectInput8Create as the instance handle.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);

    /// <summary>
    /// Each delegate matches one COM method's stdcall signature, with the interface pointer as the
    /// first argument.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int NoArgMethod(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateDeviceMethod(IntPtr self, in Guid guid, out IntPtr device, IntPtr outer);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumDevicesMethod(IntPtr self, int devType, IntPtr callback, IntPtr context, int flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumDevicesCallback(IntPtr deviceInstance, IntPtr context);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int PointerArgMethod(IntPtr self, IntPtr arg);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetCooperativeLevelMethod(IntPtr self, IntPtr hwnd, int flags);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDeviceStateMethod(IntPtr self, int size, IntPtr data);

    /// <summary>
    /// An HRESULT counts as success when its sign bit is clear, so positive codes such as S_FALSE
    /// count too.
    /// </summary>
    internal static bool Succeeded(int hr) => hr >= 0;

    /// <summary>
    /// Reads the vtable pointer at the start of the COM object, then the function pointer at slot
    /// times pointer size. For example, SlotEnumDevices (4) on 64-bit is at byte 32. A new delegate
    /// is made on each call.
    /// </summary>
    private static T Method<T>(IntPtr com, int slot) where T : Delegate
    {
        var vtable = Marshal.ReadIntPtr(com);
        return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vtable, slot * IntPtr.Size));
    }

    /// <summary>
    /// The caller owns the returned reference and must release it with ReleaseCom.
    /// </summary>
    internal static IntPtr Create()
    {
        var hr = DirectInput8Create(GetModuleHandle(null), DIRECTINPUT_VERSION, IID_IDirectInput8W, out var directInput, IntPtr.Zero);
        Marshal.ThrowExceptionForHR(hr);
        return directInput;
    }

    /// <summary>
    /// Calls IUnknown::Release and discards the returned reference count.
    /// </summary>
    internal static void ReleaseCom(IntPtr com) => Method<NoArgMethod>(com, SlotRelease)(com);

    /// <summary>已连接的游戏控制器：(清理后的产品名, 实例 GUID, dwDevType)。</summary>
    internal static List<(string Name, Guid Instance, int DevType)> EnumerateGameControllers()
    {
        // Each call creates and releases its own DirectInput object, so enumeration does not
        // depend on any open device.
        var devices = new List<(string, Guid, int)>();
        var directInput = Create();
        try
        {
            // Always returns DIENUM_CONTINUE, so every attached controller is visited and none
            // stops the enumeration early.
            EnumDevicesCallback callback = (instance, _) =>
            {
                // DIDEVICEINSTANCEW: dwSize, guidInstance(4), guidProduct(20), dwDevType(36),
                // tszInstanceName[260](40), tszProductName[260](560)
                var guidBytes = new byte[16];
                // The raw GUID bytes are rebuilt with the byte-array Guid constructor, which uses
                // the same in-memory layout.
                Marshal.Copy(instance + 4, guidBytes, 0, 16);
                var devType = Marshal.ReadInt32(instance, 36);
                // The product name is read up to its terminating null and then cleaned, because
                // Connect matches against the cleaned form.
                var product = Marshal.PtrToStringUni(instance + 560) ?? string.Empty;
                devices.Add((DirectInputHelper.CleanDeviceName(product), new Guid(guidBytes), devType));
                return DIENUM_CONTINUE;
            };
            // DI8DEVCLASS_GAMECTRL together with DIEDFL_ATTACHEDONLY limits the results to game
            // controllers that are attached now.
            var hr = Method<EnumDevicesMethod>(directInput, SlotEnumDevices)(
                directInput, DI8DEVCLASS_GAMECTRL, Marshal.GetFunctionPointerForDelegate(callback), IntPtr.Zero, DIEDFL_ATTACHEDONLY);
            // Keeps the delegate reachable until EnumDevices returns; otherwise it could be
            // collected while native code still holds its function pointer.
            GC.KeepAlive(callback);
            // On a failing HRESULT, any devices already collected are lost because the exception
            // leaves the method.
            Marshal.ThrowExceptionForHR(hr);
        }
        finally
        {
            ReleaseCom(directInput);
        }
        return devices;
    }

    internal static IntPtr CreateDevice(IntPtr directInput, Guid instance)
    {
        // Returns IntPtr.Zero on failure instead of throwing; Connect checks for that value first.
        var hr = Method<CreateDeviceMethod>(directInput, SlotCreateDevice)(directInput, instance, out var device, IntPtr.Zero);
        return Succeeded(hr) ? device : IntPtr.Zero;
    }

    /// <summary>
    /// Passes the shared DIDATAFORMAT, so GetDeviceState fills in the DIJOYSTATE2 layout that
    /// GetJoystickState decodes.
    /// </summary>
    internal static int SetDataFormat(IntPtr device) =>
        Method<PointerArgMethod>(device, SlotSetDataFormat)(device, JoystickDataFormat.Value);

    internal static int SetCooperativeLevel(IntPtr device, IntPtr hwnd) =>
        Method<SetCooperativeLevelMethod>(device, SlotSetCooperativeLevel)(device, hwnd, DISCL_BACKGROUND | DISCL_NONEXCLUSIVE);

    internal static int Acquire(IntPtr device) => Method<NoArgMethod>(device, SlotAcquire)(device);

    internal static int Unacquire(IntPtr device) => Method<NoArgMethod>(device, SlotUnacquire)(device);

    internal static int Poll(IntPtr device) => Method<NoArgMethod>(device, SlotPoll)(device);

    /// <summary>读取 DIJOYSTATE2；失败返回 null 并给出 HRESULT。</summary>
    internal static DeviceState? GetJoystickState(IntPtr device, out int hr)
    {
        // Allocates a fresh unmanaged buffer on each call; the finally frees it on every path,
        // including failure.
        var buffer = Marshal.AllocHGlobal(JoyState2Size);
        try
        {
            hr = Method<GetDeviceStateMethod>(device, SlotGetDeviceState)(device, JoyState2Size, buffer);
            if (!Succeeded(hr))
                return null;

            // DIJOYSTATE2: lX lY lZ lRx lRy lRz(0-23), rglSlider[2](24), rgdwPOV[4](32), rgbButtons[128](48)
            var buttons = new bool[128];
            // A button counts as pressed when the high bit of its byte is set: 0x80 gives true and
            // 0x7F gives false.
            for (var i = 0; i < buttons.Length; i++)
                buttons[i] = (Marshal.ReadByte(buffer, 48 + i) & 0x80) != 0;
            return new DeviceState
            {
                X = Marshal.ReadInt32(buffer, 0),
                Y = Marshal.ReadInt32(buffer, 4),
                Z = Marshal.ReadInt32(buffer, 8),
                RX = Marshal.ReadInt32(buffer, 12),
                RY = Marshal.ReadInt32(buffer, 16),
                RZ = Marshal.ReadInt32(buffer, 20),
                Slider0 = Marshal.ReadInt32(buffer, 24),
                Slider1 = Marshal.ReadInt32(buffer, 28),
                POV0 = Marshal.ReadInt32(buffer, 32),
                POV1 = Marshal.ReadInt32(buffer, 36),
                POV2 = Marshal.ReadInt32(buffer, 40),
                POV3 = Marshal.ReadInt32(buffer, 44),
                Buttons = buttons
            };
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// 构造 c_dfDIJoystick2 的位置部分：6 轴、2 滑块、4 POV、128 键（速度/加速度/力部分不映射），
    /// 数据大小仍为 DIJOYSTATE2。进程内只分配一次。
    /// </summary>
    private static IntPtr BuildJoystickDataFormat()
    {
        const int DIDFT_AXIS = 0x3, DIDFT_BUTTON = 0xC, DIDFT_POV = 0x10;
        // DIDFT_OPTIONAL lets SetDataFormat succeed when a device lacks some of these objects.
        // DIDFT_ANYINSTANCE lets each entry bind to any instance of its type.
        const int DIDFT_ANYINSTANCE = 0x00FFFF00, DIDFT_OPTIONAL = unchecked((int)0x80000000);
        const int DIDOI_ASPECTPOSITION = 0x100, DIDF_ABSAXIS = 1;

        // GUID_XAxis, YAxis, ZAxis, RxAxis, RyAxis, RzAxis, Slider, POV
        Guid[] guids =
        {
            new("A36D02E0-C9F3-11CF-BFC7-444553540000"), new("A36D02E1-C9F3-11CF-BFC7-444553540000"),
            new("A36D02E2-C9F3-11CF-BFC7-444553540000"), new("A36D02F4-C9F3-11CF-BFC7-444553540000"),
            new("A36D02F5-C9F3-11CF-BFC7-444553540000"), new("A36D02E3-C9F3-11CF-BFC7-444553540000"),
            new("A36D02E4-C9F3-11CF-BFC7-444553540000"), new("A36D02F2-C9F3-11CF-BFC7-444553540000")
        };
        // All eight GUIDs go into one unmanaged block because each object entry stores a pointer
        // to its GUID. The block stays allocated as long as the format points at it.
        var guidBlock = Marshal.AllocHGlobal(16 * guids.Length);
        for (var i = 0; i < guids.Length; i++)
            Marshal.Copy(guids[i].ToByteArray(), 0, guidBlock + 16 * i, 16);

        // Each tuple holds a GUID pointer, a byte offset into DIJOYSTATE2, a type mask and flags;
        // 6 + 2 + 4 + 128 gives 140 entries.
        var objects = new List<(IntPtr Guid, int Offset, int Type, int Flags)>();
        // Axis i uses GUID i at offset 4*i, so Rz (i = 5) lands at offset 20.
        for (var i = 0; i < 6; i++)
            objects.Add((guidBlock + 16 * i, 4 * i, DIDFT_AXIS | DIDFT_ANYINSTANCE | DIDFT_OPTIONAL, DIDOI_ASPECTPOSITION));
        // Both sliders share the GUID at index 6 and take offsets 24 and 28.
        for (var i = 0; i < 2; i++)
            objects.Add((guidBlock + 16 * 6, 24 + 4 * i, DIDFT_AXIS | DIDFT_ANYINSTANCE | DIDFT_OPTIONAL, DIDOI_ASPECTPOSITION));
        // All four POVs share the GUID at index 7 and take offsets 32 to 44.
        for (var i = 0; i < 4; i++)
            objects.Add((guidBlock + 16 * 7, 32 + 4 * i, DIDFT_POV | DIDFT_ANYINSTANCE | DIDFT_OPTIONAL, 0));
        // Buttons pass a null GUID pointer and take one byte each, at offsets 48 to 175.
        for (var i = 0; i < 128; i++)
            objects.Add((IntPtr.Zero, 48 + i, DIDFT_BUTTON | DIDFT_ANYINSTANCE | DIDFT_OPTIONAL, 0));

        // DIOBJECTDATAFORMAT { const GUID* pguid; DWORD dwOfs, dwType, dwFlags; }（按指针对齐）
        var objSize = IntPtr.Size == 8 ? 24 : 16;
        // An entry is a pointer plus three 4-byte fields. On 64-bit that is 8 + 12 = 20 bytes,
        // padded to 24; on 32-bit it is 4 + 12 = 16.
        var objectBlock = Marshal.AllocHGlobal(objSize * objects.Count);
        for (var i = 0; i < objects.Count; i++)
        {
            var entry = objectBlock + objSize * i;
            Marshal.WriteIntPtr(entry, objects[i].Guid);
            Marshal.WriteInt32(entry, IntPtr.Size, objects[i].Offset);
            Marshal.WriteInt32(entry, IntPtr.Size + 4, objects[i].Type);
            Marshal.WriteInt32(entry, IntPtr.Size + 8, objects[i].Flags);
        }

        // DIDATAFORMAT { DWORD dwSize, dwObjSize, dwFlags, dwDataSize, dwNumObjs; LPDIOBJECTDATAFORMAT rgodf; }
        var formatSize = IntPtr.Size == 8 ? 32 : 24;
        // Five 4-byte fields take 20 bytes, so on 64-bit the pointer is aligned to offset 24
        // (total 32), and on 32-bit it sits at 20 (total 24).
        var format = Marshal.AllocHGlobal(formatSize);
        Marshal.WriteInt32(format, 0, formatSize);
        Marshal.WriteInt32(format, 4, objSize);
        Marshal.WriteInt32(format, 8, DIDF_ABSAXIS);
        // The full 272 bytes are given even though only 176 are mapped, matching the buffer size
        // that GetJoystickState passes.
        Marshal.WriteInt32(format, 12, JoyState2Size);
        Marshal.WriteInt32(format, 16, objects.Count);
        Marshal.WriteIntPtr(format, IntPtr.Size == 8 ? 24 : 20, objectBlock);
        return format;
    }
}
