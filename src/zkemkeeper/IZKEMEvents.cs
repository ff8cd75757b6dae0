/*
 * Declares the managed callback type for an attendance transaction event raised by a zkemkeeper
 * device object. It receives the enroll number, validity, state, verify method, workcode and the
 * punch time split into year, month, day, hour, minute and second.
 */
namespace zkemkeeper {
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// The TypeIdentifier attribute marks this as an embedded interop type, matched to the COM-side
    /// delegate by the given identifier and name.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifierAttribute(@"fe9ded34-e159-408e-8490-b720a5e632c7", @"zkemkeeper._IZKEMEvents_OnAttTransactionExEventHandler")]
    public delegate void _IZKEMEvents_OnAttTransactionExEventHandler([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] string EnrollNumber, [System.Runtime.InteropServices.InAttribute()] int IsInValid, [System.Runtime.InteropServices.InAttribute()] int AttState, [System.Runtime.InteropServices.InAttribute()] int VerifyMethod, [System.Runtime.InteropServices.InAttribute()] int Year, [System.Runtime.InteropServices.InAttribute()] int Month, [System.Runtime.InteropServices.InAttribute()] int Day, [System.Runtime.InteropServices.InAttribute()] int Hour, [System.Runtime.InteropServices.InAttribute()] int Minute, [System.Runtime.InteropServices.InAttribute()] int Second, [System.Runtime.InteropServices.InAttribute()] int WorkCode);
}
