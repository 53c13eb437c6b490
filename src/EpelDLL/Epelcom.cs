/*
 * Declares the record layouts exchanged with a COM component: a full item, a ticket header holding
 * ticket lines, and a traceability entry. Each struct is laid out sequentially with 4-byte
 * packing, so the field order, field types and array lengths have to match the native definitions
 * exactly. TypeIdentifier marks them for type equivalence with the same-named types identified by
 * the shared scope GUID. Strings cross as BSTR, fixed arrays are inlined by value, and the ticket
 * header carries its lines as a SAFEARRAY of Epel_LinTick records.
 */
using System;
using System.Runtime.InteropServices;

namespace EpelDLL
{
    [System.Runtime.InteropServices.GuidAttribute("A86DCCA9-D186-47FB-A6D8-B0AA11C35CD3")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("862611f0-6d43-43c5-9e23-dfd394ecf849", "EpelDLL.Epel_FullItem")]
    [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=4)]
    public struct Epel_FullItem
    {
        public int Code;
        public int Plu;
        public int Sec;
        public int SubSec;
        public int Family;
        public int Price;
        public int weight;
        public int caducity;
        public int Font;
        public int tare;
        public int pref;
        public int etq;
        public int vat;
        /// <summary>
        /// ByValArray inlines exactly SizeConst elements. A managed array of a different length
        /// makes marshaling fail.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=11, ArraySubType=(System.Runtime.InteropServices.UnmanagedType)80)]
        public int[] FDesc;
        public int Loss;
        public int Presel;
        public int nPeso;
        public int Traza;
        public int Etiqueta2;
        public int Retirada;
        public int FamilyOrder;
        /// <summary>
        /// These three shorts take 6 bytes. Because Pack=4 caps alignment at 4, 2 bytes of padding
        /// follow before the Text BSTR pointer.
        /// </summary>
        public short lMix;
        public short lTraza;
        public short sendTraza;
        /// <summary>
        /// Marshaled as a COM BSTR pointer rather than inline characters.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public string Text;
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public string EAN13;
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=21, ArraySubType=System.Runtime.InteropServices.UnmanagedType.BStr)]
        public string[] Desc;
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=21, ArraySubType=System.Runtime.InteropServices.UnmanagedType.BStr)]
        public string[] Desc2040;
        /// <summary>
        /// Inlines 41 BSTR pointers, the same length as Trazabilidad.DescTraza.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=41, ArraySubType=System.Runtime.InteropServices.UnmanagedType.BStr)]
        public string[] DescTraza;
    }
    
    [System.Runtime.InteropServices.GuidAttribute("919D29C9-B1A6-4338-A5A0-906C7AB2E299")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("862611f0-6d43-43c5-9e23-dfd394ecf849", "EpelDLL.Epel_LinTick")]
    [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=4)]
    public struct Epel_LinTick
    {
        /// <summary>
        /// All 11 fields are 4-byte ints, giving a 44-byte record with no padding. The header's
        /// Lines array depends on this layout.
        /// </summary>
        public int amount;
        public int Number;
        public int Item_Code;
        public int Item_Price;
        public int Item_Pes;
        public int positive;
        public int Weighted;
        public int Cancelled;
        public int Discount;
        public int BovineCard;
        public int Percentaje;
    }
    
    [System.Runtime.InteropServices.GuidAttribute("3E633274-D778-49BF-8744-7B45AE00C3DC")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("862611f0-6d43-43c5-9e23-dfd394ecf849", "EpelDLL.Epel_CabTick")]
    [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=4)]
    public struct Epel_CabTick
    {
        public int type;
        public int NTicket;
        public int Section;
        public int Vendor;
        /// <summary>
        /// UnmanagedType.Struct on an object field marshals it as a COM VARIANT.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Struct)]
        public object Client;
        public int Machine;
        public int nLines;
        public int positive;
        public int amount;
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public string Hour;
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public string date;
        /// <summary>
        /// A SAFEARRAY of VT_RECORD whose element type is Epel_LinTick, so each element must be an
        /// Epel_LinTick value.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.SafeArray, SafeArraySubType=System.Runtime.InteropServices.VarEnum.VT_RECORD, SafeArrayUserDefinedSubType=typeof(Epel_LinTick))]
        public System.Array Lines;
        public int Cancelled;
        public int P1;
        public int P2;
        public int Task;
        public int tipoPago;
        public int cantidadEntre;
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public string lote;
        /// <summary>
        /// Two shorts fill exactly 4 bytes, so nIndice starts aligned with no padding.
        /// </summary>
        public short lEncargo;
        public short nLinCanceled;
        public int nIndice;
        public int LineaInicial;
        public int LineaFinal;
        public int LineasMensaje;
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public string factura;
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public string EAN13;
        public int TrainNing;
    }
    
    [System.Runtime.InteropServices.GuidAttribute("3939BB7A-4132-4ADA-B03A-16B50A0C1AD6")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute("862611f0-6d43-43c5-9e23-dfd394ecf849", "EpelDLL.Trazabilidad")]
    [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=4)]
    public struct Trazabilidad
    {
        /// <summary>
        /// Example of the packing on a 64-bit process: Code sits at offset 0, and the 8-byte Id
        /// pointer at offset 4 instead of 8 because Pack=4. DescTraza starts at 12 and adds 41 × 8
        /// bytes, for 340 bytes in total.
        /// </summary>
        public int Code;
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public string Id;
        [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=41, ArraySubType=System.Runtime.InteropServices.UnmanagedType.BStr)]
        public string[] DescTraza;
    }
}
