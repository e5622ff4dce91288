/*
 * Static helpers that read and change the exposure of a DirectShow capture filter through a
 * locally declared IAMCameraControl COM interface. SetManualExposure clamps the requested value to
 * the device's range. It then alternates auto and manual Set calls with short pauses, reads back
 * the flags, and retries manual mode five more times if auto is still reported.
 * CreateFilterAndSetExposure binds a filter from a moniker display string and applies manual
 * exposure before handing the filter back. SetAutoExposure restores auto mode, and DiagnoseCamera
 * only prints. Every method reports on the console rather than through Log, and signals failure by
 * returning false or null.
 */
using System;
using DirectShowLib;
using System.Runtime.InteropServices;

namespace TalraZo
{
    /// <summary>
    /// Provides DirectShow-based camera control for UVC webcams.
    /// </summary>
    class UvcCameraControl
    {
        // Camera control property IDs (KSPROPERTY_CAMERACONTROL_*)
        private const int KSPROPERTY_CAMERACONTROL_EXPOSURE = 4;
        
        // VideoProcAmp property IDs (KSPROPERTY_VIDEOPROCAMP_*)  
        private const int KSPROPERTY_VIDEOPROCAMP_EXPOSURE = 5;
        
        // Control flags
        private const int KSPROPERTY_CAMERACONTROL_FLAGS_MANUAL = 0x0002;
        /// <summary>
        /// The two flags are single bits and are tested separately with &amp;. A device can report
        /// both, one or neither, so isManual and isAuto are computed independently.
        /// </summary>
        private const int KSPROPERTY_CAMERACONTROL_FLAGS_AUTO = 0x0001;
        
        // COM Interfaces for camera control
        [ComImport, Guid("C6E13370-30AC-11d0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IAMCameraControl
        {
            /// <summary>
            /// PreserveSig makes each call return the raw HRESULT instead of throwing. Callers
            /// treat a non-negative hr as success.
            /// </summary>
            [PreserveSig]
            int GetRange(int property, out int min, out int max, out int step, out int def, out int flags);
            [PreserveSig]
            int Set(int property, int value, int flags);
            [PreserveSig]
            int Get(int property, out int value, out int flags);
        }
        
        [ComImport, Guid("C6E13360-30AC-11d0-A18C-00A0C9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IAMVideoProcAmp
        {
            [PreserveSig]
            int GetRange(int property, out int min, out int max, out int step, out int def, out int flags);
            [PreserveSig]
            int Set(int property, int value, int flags);
            [PreserveSig]
            int Get(int property, out int value, out int flags);
        }
        
        // GUIDs
        private static readonly Guid KSPROPSETID_VideoProcAmp = new Guid("C6E13360-30AC-11d0-A18C-00A0C9118956");
        private static readonly Guid KSPROPSETID_CameraControl = new Guid("C6E13340-30AC-11d0-A18C-00A0C9118956");
        
        /// <summary>
        /// CreateBindCtx supplies the bind context that MkParseDisplayName needs to turn a device
        /// display string into a moniker. Only CreateFilterAndSetExposure uses these two imports.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int CreateBindCtx(int reserved, out System.Runtime.InteropServices.ComTypes.IBindCtx ppbc);
        
        [DllImport("ole32.dll")]
        private static extern int MkParseDisplayName(System.Runtime.InteropServices.ComTypes.IBindCtx pbc, string szUserName, 
            out int pchEaten, out System.Runtime.InteropServices.ComTypes.IMoniker ppmk);
        
        /// <summary>
        /// Sets manual exposure using a "double-toggle" approach to force the camera
        /// out of stubborn Auto Exposure mode.
        /// </summary>
        public static bool SetManualExposure(IBaseFilter filter, int exposureValue = -6)
        {
            // A null filter throws here, whereas SetAutoExposure returns false and DiagnoseCamera
            // prints an error.
            if (filter == null)
                throw new ArgumentNullException("filter");
                
            Console.WriteLine($"\n=== FORCING Manual Exposure to {exposureValue} ===");
            
            // The as cast queries the COM object for the interface. Null means the filter has no
            // camera control, and the method fails without touching the device.
            IAMCameraControl camControl = filter as IAMCameraControl;
            if (camControl == null)
            {
                Console.WriteLine("ERROR: IAMCameraControl not available!");
                return false;
            }
            
            try
            {
                // Clamp exposure value to valid range
                int min, max, step, def, flags;
                int hr = camControl.GetRange(KSPROPERTY_CAMERACONTROL_EXPOSURE, out min, out max, out step, out def, out flags);
                
                // Clamping happens only when GetRange succeeds; otherwise the value is sent
                // unchanged. Example: with range [-10, -2] and a request of -12, Math.Min(-2, -12)
                // gives -12, then Math.Max(-10, -12) gives -10.
                if (hr >= 0)
                {
                    if (exposureValue < min || exposureValue > max)
                    {
                        Console.WriteLine($"WARNING: {exposureValue} outside valid range [{min}, {max}], clamping...");
                        exposureValue = Math.Max(min, Math.Min(max, exposureValue));
                    }
                }
                
                // First, try to toggle between Auto and Manual to force the camera to update
                Console.WriteLine("Step 1: Force toggle AUTO->MANUAL->AUTO->MANUAL");
                
                // Step 1: Set to AUTO first (if camera is currently manual)
                hr = camControl.Set(KSPROPERTY_CAMERACONTROL_EXPOSURE, 0, KSPROPERTY_CAMERACONTROL_FLAGS_AUTO);
                // The hr values of these four Set calls are overwritten and never checked. Only
                // the Get readback below decides success. The auto Sets pass 0 as the value.
                System.Threading.Thread.Sleep(100);
                
                // Step 2: Set to MANUAL with our value
                hr = camControl.Set(KSPROPERTY_CAMERACONTROL_EXPOSURE, exposureValue, KSPROPERTY_CAMERACONTROL_FLAGS_MANUAL);
                System.Threading.Thread.Sleep(100);
                
                // Step 3: Set back to AUTO (this is the stubborn part)
                hr = camControl.Set(KSPROPERTY_CAMERACONTROL_EXPOSURE, 0, KSPROPERTY_CAMERACONTROL_FLAGS_AUTO);
                System.Threading.Thread.Sleep(100);
                
                // Step 4: Set to MANUAL again (this often forces the actual change)
                hr = camControl.Set(KSPROPERTY_CAMERACONTROL_EXPOSURE, exposureValue, KSPROPERTY_CAMERACONTROL_FLAGS_MANUAL);
                // The last pause is longer, 150 ms, before the state is read back.
                System.Threading.Thread.Sleep(150);
                
                // Verify the result
                int actualValue, actualFlags;
                // actualFlags from this call drives every decision after it.
                hr = camControl.Get(KSPROPERTY_CAMERACONTROL_EXPOSURE, out actualValue, out actualFlags);
                
                bool isManual = (actualFlags & KSPROPERTY_CAMERACONTROL_FLAGS_MANUAL) != 0;
                bool isAuto = (actualFlags & KSPROPERTY_CAMERACONTROL_FLAGS_AUTO) != 0;
                
                Console.WriteLine($"After toggle: value={actualValue}, manual={isManual}, auto={isAuto}");
                
                // If still in auto mode, try one more forceful approach
                if (isAuto)
                {
                    Console.WriteLine("Step 2: Camera still reports AUTO, forcing manual-only...");
                    
                    // Set to manual-only, multiple times to force
                    for (int i = 0; i < 5; i++)
                    {
                        // Five manual Sets at 100 ms intervals take about half a second, after
                        // which the flags are read again.
                        camControl.Set(KSPROPERTY_CAMERACONTROL_EXPOSURE, exposureValue, KSPROPERTY_CAMERACONTROL_FLAGS_MANUAL);
                        System.Threading.Thread.Sleep(100);
                    }
                    
                    hr = camControl.Get(KSPROPERTY_CAMERACONTROL_EXPOSURE, out actualValue, out actualFlags);
                    isManual = (actualFlags & KSPROPERTY_CAMERACONTROL_FLAGS_MANUAL) != 0;
                    isAuto = (actualFlags & KSPROPERTY_CAMERACONTROL_FLAGS_AUTO) != 0;
                    
                    Console.WriteLine($"After forcing: value={actualValue}, manual={isManual}, auto={isAuto}");
                }
                
                // Success needs the manual bit set and the auto bit clear. For example, flags
                // 0x0002 succeed, while 0x0003, which has both bits set, counts as a failure.
                if (!isAuto && isManual)
                {
                    Console.WriteLine($"✓ SUCCESS: Manual mode active with value {actualValue}");
                    return true;
                }
                else
                {
                    Console.WriteLine($"✗ FAILED: Camera stubbornly in auto (manual={isManual}, auto={isAuto})");
                    Console.WriteLine("This camera may require setting exposure BEFORE starting capture.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the COM calls is reported and turned into false, so callers
                // only ever see a bool.
                Console.WriteLine($"Exception: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Creates a filter instance and sets manual exposure BEFORE capture completely starts.
        /// This is a more aggressive approach for cameras that are stubborn.
        /// </summary>
        public static IBaseFilter CreateFilterAndSetExposure(string deviceMoniker, int exposureValue = -6)
        {
            try
            {
                Console.WriteLine("=== Creating filter directly to set exposure BEFORE capture starts ===");
                
                // Parse the device moniker
                System.Runtime.InteropServices.ComTypes.IBindCtx bindCtx = null;
                System.Runtime.InteropServices.ComTypes.IMoniker moniker = null;
                
                CreateBindCtx(0, out bindCtx);
                int eaten;
                // The return codes of both calls are not checked. The method only continues when a
                // non-null moniker came back; otherwise it falls through to return null.
                MkParseDisplayName(bindCtx, deviceMoniker, out eaten, out moniker);
                
                if (moniker != null)
                {
                    // Asks BindToObject for the IBaseFilter interface by its GUID, which
                    // instantiates the device's filter object.
                    Guid filterId = typeof(IBaseFilter).GUID;
                    object filterObj;
                    moniker.BindToObject(null, null, ref filterId, out filterObj);
                    // If the bound object does not support IBaseFilter, this cast throws. The
                    // catch below turns that into a null return.
                    IBaseFilter filter = (IBaseFilter)filterObj;
                    
                    Console.WriteLine("Filter created, setting exposure...");
                    
                    // Set exposure now - before any capture filter is connected
                    IAMCameraControl camControl = filter as IAMCameraControl;
                    // Without camera control, the filter is still returned with its exposure
                    // untouched.
                    if (camControl != null)
                    {
                        // Manual mode with our desired value
                        camControl.Set(KSPROPERTY_CAMERACONTROL_EXPOSURE, exposureValue, KSPROPERTY_CAMERACONTROL_FLAGS_MANUAL);
                        // Only one manual Set is made here, with no toggling. The readback after
                        // it is logged and does not affect what is returned.
                        System.Threading.Thread.Sleep(100);
                        
                        // Verify
                        int actual, flags;
                        camControl.Get(KSPROPERTY_CAMERACONTROL_EXPOSURE, out actual, out flags);
                        bool isManual = (flags & KSPROPERTY_CAMERACONTROL_FLAGS_MANUAL) != 0;
                        Console.WriteLine($"Pre-capture exposure set: value={actual}, manual={isManual}");
                    }
                    
                    // The caller receives the COM filter and is responsible for it; this method
                    // keeps no reference.
                    return filter;
                }
            }
            catch (Exception ex)
            {
                // Any failure while parsing, binding or setting ends in a null return.
                Console.WriteLine($"CreateFilterAndSetExposure failed: {ex.Message}");
            }
            return null;
        }
        
        /// <summary>
        /// Reverts to automatic exposure control.
        /// </summary>
        public static bool SetAutoExposure(IBaseFilter filter)
        {
            if (filter == null)
                return false;
                
            IAMCameraControl camControl = filter as IAMCameraControl;
            if (camControl != null)
            {
                try
                {
                    // Success is judged only by the HRESULT of this single Set. Unlike
                    // SetManualExposure, no flags are read back.
                    int hr = camControl.Set(KSPROPERTY_CAMERACONTROL_EXPOSURE, 0, KSPROPERTY_CAMERACONTROL_FLAGS_AUTO);
                    if (hr >= 0)
                    {
                        Console.WriteLine("Auto exposure enabled");
                        return true;
                    }
                }
                catch { }
            }
            
            // Reached for a missing interface, a failing HRESULT or a swallowed exception.
            return false;
        }
        
        /// <summary>
        /// Diagnostic function to check camera state and capabilities.
        /// </summary>
        public static void DiagnoseCamera(IBaseFilter filter)
        {
            if (filter == null)
            {
                Console.WriteLine("ERROR: Filter is null");
                return;
            }
            
            Console.WriteLine("=== CAMERA DIAGNOSTICS ===");
            
            // Check IAMCameraControl
            IAMCameraControl camControl = filter as IAMCameraControl;
            if (camControl != null)
            {
                Console.WriteLine("IAMCameraControl: AVAILABLE");
                try
                {
                    int min, max, step, def, flags;
                    // The current value is read only after GetRange succeeds. If GetRange fails,
                    // nothing is printed for the interface beyond its availability line.
                    int hr = camControl.GetRange(KSPROPERTY_CAMERACONTROL_EXPOSURE, out min, out max, out step, out def, out flags);
                    if (hr >= 0)
                    {
                        Console.WriteLine($"  Range: {min} to {max}, step: {step}, default: {def}");
                        
                        int val, flg;
                        hr = camControl.Get(KSPROPERTY_CAMERACONTROL_EXPOSURE, out val, out flg);
                        if (hr >= 0)
                        {
                            // Decodes the same two flag bits that SetManualExposure checks.
                            bool manual = (flg & KSPROPERTY_CAMERACONTROL_FLAGS_MANUAL) != 0;
                            bool auto = (flg & KSPROPERTY_CAMERACONTROL_FLAGS_AUTO) != 0;
                            Console.WriteLine($"  Current: value={val}");
                            Console.WriteLine($"  Flags: manual={manual}, auto={auto}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"  Exception: {ex.Message}");
                }
            }
            else
            {
                Console.WriteLine("IAMCameraControl: NOT AVAILABLE");
            }
            
            Console.WriteLine("=== END DIAGNOSTICS ===\n");
        }
    }
}
