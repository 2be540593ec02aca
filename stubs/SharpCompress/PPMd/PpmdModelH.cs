// Stand-in for the PPMd variant H model of SharpCompress, which no served SharpCompress version
// (0.34.2 ... 1.0.0) makes public (its ModelPpm is internal and only decodes). Only the members the
// RAR 3 decoder and the 7z PPMd writer call are here. Variant H is the one model both 7z's PPMd
// (method 03 04 01) and RAR 3's PPMd blocks use; only their range coders differ, so the model is
// written once and each caller brings its coder: a decoder through IPpmdRangeDecoder, the 7z encoder
// through Ppmd7zRangeEncoder. The model follows the variant H definition to the bit, its memory
// allocator included, because both sides must restart the model at the same symbol.
using System.Runtime.CompilerServices;

namespace LanteZo.Stubs.SharpCompress.PPMd;

/// <summary>The range decoder a <see cref="PpmdModelH{TDecoder}"/> reads its symbols through.</summary>
internal interface IPpmdRangeDecoder
{
    /// <summary>Divides the range by <paramref name="total"/> and returns where the code lies in it.</summary>
    uint GetThreshold(uint total);

    /// <summary>Consumes the interval [start, start + size) of the last threshold's total.</summary>
    void Decode(uint start, uint size);

    /// <summary>Decodes one binary decision whose zero has <paramref name="size0"/> of 2^totalBits.</summary>
    uint DecodeBit(uint size0, int totalBits);
}

/// <summary>
/// The PPMd variant H model over one memory block: contexts, their symbol statistics, the SEE
/// escape estimators and the unit suballocator. The heap holds the text area, then the units;
/// offset 0 stands for "none".
/// </summary>
internal class PpmdModelH
{
    private const int MaxOrderLimit = 64;
    private const int UnitSize = 12;
    private const int IntBits = 7;
    private const int PeriodBits = 7;
    private const int BinScale = 1 << (IntBits + PeriodBits);
    private const int MaxFreq = 124;
    private const int NumIndexes = 4 + 4 + 4 + 26;
    private const int DummySee = 25 * 16;

    private static ReadOnlySpan<ushort> InitBinEsc => [0x3CDD, 0x1F3F, 0x59BF, 0x48F3, 0x64A1, 0x5ABC, 0x6632, 0x6051];
    private static ReadOnlySpan<byte> ExpEscape => [25, 14, 9, 7, 5, 5, 4, 4, 4, 3, 3, 3, 2, 2, 2, 2];

    private struct See
    {
        public ushort Summ;
        public byte Shift;
        public byte Count;
    }

    private byte[] heap = [];
    private int size, alignOffset;
    private int text, unitsStart, loUnit, hiUnit, glueCount;
    private readonly int[] freeList = new int[NumIndexes];
    private readonly byte[] indx2Units = new byte[NumIndexes];
    private readonly byte[] units2Indx = new byte[128];
    private readonly byte[] ns2Indx = new byte[256];
    private readonly byte[] ns2BsIndx = new byte[256];
    private readonly byte[] hb2Flag = new byte[256];
    private readonly See[] sees = new See[DummySee + 1];
    private readonly ushort[] binSumm = new ushort[128 * 64];
    private readonly int[] path = new int[MaxOrderLimit];
    private int minContext, maxContext, foundState;
    private int orderFall, initEsc, prevSuccess, maxOrder, hiBitsFlag;
    private int runLength, initRL;

    public PpmdModelH()
    {
        for (int i = 0, k = 0; i < NumIndexes; i++)
        {
            int step = i >= 12 ? 4 : (i >> 2) + 1;
            do units2Indx[k++] = (byte)i; while (--step != 0);
            indx2Units[i] = (byte)k;
        }
        ns2BsIndx[0] = 0 << 1;
        ns2BsIndx[1] = 1 << 1;
        ns2BsIndx.AsSpan(2, 9).Fill(2 << 1);
        ns2BsIndx.AsSpan(11).Fill(3 << 1);
        for (int i = 0; i < 3; i++) ns2Indx[i] = (byte)i;
        for (int i = 3, m = 3, k = 1; i < 256; i++)
        {
            ns2Indx[i] = (byte)m;
            if (--k == 0) k = ++m - 2;
        }
        hb2Flag.AsSpan(0x40).Fill(8);
    }

    /// <summary>Starts a fresh model of the given order (2 to 64) in a block of <paramref name="memorySize"/> bytes.</summary>
    public void Init(int maxOrder, int memorySize)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxOrder, 2);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxOrder, MaxOrderLimit);
        ArgumentOutOfRangeException.ThrowIfLessThan(memorySize, 1 << 11);
        if (heap.Length == 0 || size != memorySize)
        {
            // The text starts past offset 0, so no reference into the heap is ever 0; one more
            // unit at the end is the sentinel node of the free-block gluing.
            alignOffset = 4 - (memorySize & 3);
            heap = new byte[alignOffset + memorySize + UnitSize];
            size = memorySize;
        }
        this.maxOrder = maxOrder;
        RestartModel();
        sees[DummySee] = new See { Shift = PeriodBits, Summ = 0, Count = 64 };
    }

    // ---- heap fields: a context is NumStats(2) SummFreq(2) Stats(4) Suffix(4); with one symbol
    // its state sits at +2. A state is Symbol(1) Freq(1) Successor(4).

    // Fields are read in the machine's byte order: only the model reads them, and the unit of
    // slack past the last block keeps every read of a valid offset inside the heap.
    private int U16(int o) => Unsafe.ReadUnaligned<ushort>(ref heap[o]);
    private void U16(int o, int value) => Unsafe.WriteUnaligned(ref heap[o], (ushort)value);
    private int U32(int o) => (int)Unsafe.ReadUnaligned<uint>(ref heap[o]);
    private void U32(int o, int value) => Unsafe.WriteUnaligned(ref heap[o], (uint)value);

    private int NumStats(int c) => U16(c);
    private int SummFreq(int c) => U16(c + 2);
    private int Stats(int c) => U32(c + 4);
    private int Suffix(int c) => U32(c + 8);
    private static int OneState(int c) => c + 2;
    private int Successor(int s) => U32(s + 2);
    private void SetSuccessor(int s, int value) => U32(s + 2, value);

    private void CopyState(int to, int from) => heap.AsSpan(from, 6).CopyTo(heap.AsSpan(to, 6));

    private void SwapStates(int a, int b)
    {
        Span<byte> t = stackalloc byte[6];
        heap.AsSpan(a, 6).CopyTo(t);
        heap.AsSpan(b, 6).CopyTo(heap.AsSpan(a, 6));
        t.CopyTo(heap.AsSpan(b, 6));
    }

    // ---- the suballocator

    private void InsertNode(int node, int index)
    {
        U32(node, freeList[index]);
        freeList[index] = node;
    }

    private int RemoveNode(int index)
    {
        int node = freeList[index];
        freeList[index] = U32(node);
        return node;
    }

    private void SplitBlock(int ptr, int oldIndex, int newIndex)
    {
        int nu = indx2Units[oldIndex] - indx2Units[newIndex];
        ptr += indx2Units[newIndex] * UnitSize;
        int i = units2Indx[nu - 1];
        if (indx2Units[i] != nu)
        {
            int k = indx2Units[--i];
            InsertNode(ptr + k * UnitSize, nu - k - 1);
        }
        InsertNode(ptr, i);
    }

    /// <summary>
    /// Joins neighbouring free blocks: a node is Stamp(2) NU(2) Next(4) Prev(4); used blocks start
    /// with a nonzero word, and the gap at LoUnit and the sentinel past the end are stamped 1.
    /// </summary>
    private void GlueFreeBlocks()
    {
        int head = alignOffset + size;
        int n = head;
        glueCount = 255;
        for (int i = 0; i < NumIndexes; i++)
        {
            int nu = indx2Units[i];
            int next = freeList[i];
            freeList[i] = 0;
            while (next != 0)
            {
                int node = next;
                U32(node + 4, n);
                U32(n + 8, next);
                n = next;
                next = U32(node);
                U16(node, 0);
                U16(node + 2, nu);
            }
        }
        U16(head, 1);
        U32(head + 4, n);
        U32(n + 8, head);
        if (loUnit != hiUnit) U16(loUnit, 1);

        while (n != head)
        {
            int node = n;
            int nu = U16(node + 2);
            while (true)
            {
                int node2 = node + nu * UnitSize;
                nu += U16(node2 + 2);
                if (U16(node2) != 0 || nu >= 0x10000) break;
                U32(U32(node2 + 8) + 4, U32(node2 + 4));
                U32(U32(node2 + 4) + 8, U32(node2 + 8));
                U16(node + 2, nu);
            }
            n = U32(node + 4);
        }

        for (n = U32(head + 4); n != head;)
        {
            int node = n;
            int next = U32(node + 4);
            int nu = U16(node + 2);
            for (; nu > 128; nu -= 128, node += 128 * UnitSize) InsertNode(node, NumIndexes - 1);
            int i = units2Indx[nu - 1];
            if (indx2Units[i] != nu)
            {
                int k = indx2Units[--i];
                InsertNode(node + k * UnitSize, nu - k - 1);
            }
            InsertNode(node, i);
            n = next;
        }
    }

    private int AllocUnitsRare(int index)
    {
        if (glueCount == 0)
        {
            GlueFreeBlocks();
            if (freeList[index] != 0) return RemoveNode(index);
        }
        int i = index;
        do
        {
            if (++i == NumIndexes)
            {
                // Nothing free is large enough: take the units from the top of the text area.
                int numBytes = indx2Units[index] * UnitSize;
                glueCount--;
                return unitsStart - text > numBytes ? unitsStart -= numBytes : 0;
            }
        }
        while (freeList[i] == 0);
        int block = RemoveNode(i);
        SplitBlock(block, i, index);
        return block;
    }

    private int AllocUnits(int index)
    {
        if (freeList[index] != 0) return RemoveNode(index);
        int numBytes = indx2Units[index] * UnitSize;
        if (numBytes <= hiUnit - loUnit)
        {
            int block = loUnit;
            loUnit += numBytes;
            return block;
        }
        return AllocUnitsRare(index);
    }

    private int ShrinkUnits(int oldPtr, int oldNU, int newNU)
    {
        int i0 = units2Indx[oldNU - 1];
        int i1 = units2Indx[newNU - 1];
        if (i0 == i1) return oldPtr;
        if (freeList[i1] != 0)
        {
            int ptr = RemoveNode(i1);
            Array.Copy(heap, oldPtr, heap, ptr, newNU * UnitSize);
            InsertNode(oldPtr, i0);
            return ptr;
        }
        SplitBlock(oldPtr, i0, i1);
        return oldPtr;
    }

    // ---- the model

    private void RestartModel()
    {
        Array.Clear(freeList);
        text = alignOffset;
        hiUnit = text + size;
        loUnit = unitsStart = hiUnit - size / 8 / UnitSize * 7 * UnitSize;
        glueCount = 0;

        orderFall = maxOrder;
        runLength = initRL = -(maxOrder < 12 ? maxOrder : 12) - 1;
        prevSuccess = 0;

        hiUnit -= UnitSize;
        minContext = maxContext = hiUnit;
        U32(minContext + 8, 0);
        U16(minContext, 256);
        U16(minContext + 2, 256 + 1);
        foundState = loUnit;
        U32(minContext + 4, loUnit);
        for (int i = 0; i < 256; i++)
        {
            int s = loUnit + i * 6;
            heap[s] = (byte)i;
            heap[s + 1] = 1;
            SetSuccessor(s, 0);
        }
        loUnit += 256 / 2 * UnitSize;

        for (int i = 0; i < 128; i++)
            for (int k = 0; k < 8; k++)
            {
                ushort value = (ushort)(BinScale - InitBinEsc[k] / (i + 2));
                for (int m = 0; m < 64; m += 8) binSumm[i * 64 + k + m] = value;
            }

        for (int i = 0; i < 25; i++)
            for (int k = 0; k < 16; k++)
                sees[i * 16 + k] = new See { Shift = PeriodBits - 4, Summ = (ushort)((5 * i + 10) << (PeriodBits - 4)), Count = 4 };
    }

    private int CreateSuccessors(bool skip)
    {
        int c = minContext;
        int upBranch = Successor(foundState);
        byte symbol = heap[foundState];
        int numPs = 0;
        if (!skip) path[numPs++] = foundState;
        while (Suffix(c) != 0)
        {
            c = Suffix(c);
            int s;
            if (NumStats(c) != 1)
                for (s = Stats(c); heap[s] != symbol; s += 6) { }
            else
                s = OneState(c);
            int successor = Successor(s);
            if (successor != upBranch)
            {
                c = successor;
                if (numPs == 0) return c;
                break;
            }
            path[numPs++] = s;
        }

        // The state every new context starts with: the symbol that followed in the text.
        byte upSymbol = heap[upBranch];
        int upSuccessor = upBranch + 1;
        byte upFreq;
        if (NumStats(c) == 1)
            upFreq = heap[OneState(c) + 1];
        else
        {
            int s;
            for (s = Stats(c); heap[s] != upSymbol; s += 6) { }
            uint cf = heap[s + 1] - 1u;
            uint s0 = (uint)(SummFreq(c) - NumStats(c)) - cf;
            upFreq = (byte)(1 + (2 * cf <= s0 ? (5 * cf > s0 ? 1u : 0u) : (2 * cf + 3 * s0 - 1) / (2 * s0)));
        }

        do
        {
            int c1;
            if (hiUnit != loUnit)
                c1 = hiUnit -= UnitSize;
            else if (freeList[0] != 0)
                c1 = RemoveNode(0);
            else
            {
                c1 = AllocUnitsRare(0);
                if (c1 == 0) return 0;
            }
            U16(c1, 1);
            heap[c1 + 2] = upSymbol;
            heap[c1 + 3] = upFreq;
            U32(c1 + 4, upSuccessor);
            U32(c1 + 8, c);
            SetSuccessor(path[--numPs], c1);
            c = c1;
        }
        while (numPs != 0);
        return c;
    }

    private void UpdateModel()
    {
        int fSuccessor = Successor(foundState);
        byte fSymbol = heap[foundState];
        int fFreq = heap[foundState + 1];

        if (fFreq < MaxFreq / 4 && Suffix(minContext) != 0)
        {
            int c = Suffix(minContext);
            if (NumStats(c) == 1)
            {
                int s = OneState(c);
                if (heap[s + 1] < 32) heap[s + 1]++;
            }
            else
            {
                int s = Stats(c);
                if (heap[s] != fSymbol)
                {
                    do s += 6; while (heap[s] != fSymbol);
                    if (heap[s + 1] >= heap[s - 6 + 1])
                    {
                        SwapStates(s, s - 6);
                        s -= 6;
                    }
                }
                if (heap[s + 1] < MaxFreq - 9)
                {
                    heap[s + 1] += 2;
                    U16(c + 2, SummFreq(c) + 2);
                }
            }
        }

        if (orderFall == 0)
        {
            minContext = maxContext = CreateSuccessors(true);
            if (minContext == 0)
            {
                RestartModel();
                return;
            }
            SetSuccessor(foundState, minContext);
            return;
        }

        heap[text++] = fSymbol;
        int successor = text;
        if (text >= unitsStart)
        {
            RestartModel();
            return;
        }

        if (fSuccessor != 0)
        {
            // A successor inside the text is only where the context would continue: build it.
            if (fSuccessor <= successor)
            {
                int cs = CreateSuccessors(false);
                if (cs == 0)
                {
                    RestartModel();
                    return;
                }
                fSuccessor = cs;
            }
            if (--orderFall == 0)
            {
                successor = fSuccessor;
                if (maxContext != minContext) text--;
            }
        }
        else
        {
            SetSuccessor(foundState, successor);
            fSuccessor = minContext;
        }

        int ns = NumStats(minContext);
        uint s0 = (uint)(SummFreq(minContext) - ns - (fFreq - 1));
        for (int c = maxContext; c != minContext; c = Suffix(c))
        {
            int ns1 = NumStats(c);
            if (ns1 != 1)
            {
                if ((ns1 & 1) == 0)
                {
                    // The statistics grow by one unit each second symbol.
                    int oldNU = ns1 >> 1;
                    int i = units2Indx[oldNU - 1];
                    if (i != units2Indx[oldNU])
                    {
                        int ptr = AllocUnits(i + 1);
                        if (ptr == 0)
                        {
                            RestartModel();
                            return;
                        }
                        int oldPtr = Stats(c);
                        Array.Copy(heap, oldPtr, heap, ptr, oldNU * UnitSize);
                        InsertNode(oldPtr, i);
                        U32(c + 4, ptr);
                    }
                }
                int summ = SummFreq(c);
                U16(c + 2, summ + (2 * ns1 < ns ? 1 : 0) + 2 * ((4 * ns1 <= ns ? 1 : 0) & (summ <= 8 * ns1 ? 1 : 0)));
            }
            else
            {
                int s = AllocUnits(0);
                if (s == 0)
                {
                    RestartModel();
                    return;
                }
                CopyState(s, OneState(c));
                U32(c + 4, s);
                heap[s + 1] = heap[s + 1] < MaxFreq / 4 - 1 ? (byte)(heap[s + 1] << 1) : (byte)(MaxFreq - 4);
                U16(c + 2, heap[s + 1] + initEsc + (ns > 3 ? 1 : 0));
            }

            uint cf = 2u * (uint)fFreq * (uint)(SummFreq(c) + 6);
            uint sf = s0 + (uint)SummFreq(c);
            if (cf < 6 * sf)
            {
                cf = 1u + (cf > sf ? 1u : 0u) + (cf >= 4 * sf ? 1u : 0u);
                U16(c + 2, SummFreq(c) + 3);
            }
            else
            {
                cf = 4u + (cf >= 9 * sf ? 1u : 0u) + (cf >= 12 * sf ? 1u : 0u) + (cf >= 15 * sf ? 1u : 0u);
                U16(c + 2, SummFreq(c) + (int)cf);
            }
            int added = Stats(c) + ns1 * 6;
            SetSuccessor(added, successor);
            heap[added] = fSymbol;
            heap[added + 1] = (byte)cf;
            U16(c, ns1 + 1);
        }
        maxContext = minContext = fSuccessor;
    }

    private void Rescale()
    {
        int stats = Stats(minContext);
        int s = foundState;
        Span<byte> tmp = stackalloc byte[6];
        heap.AsSpan(s, 6).CopyTo(tmp);
        for (; s != stats; s -= 6) CopyState(s, s - 6);
        tmp.CopyTo(heap.AsSpan(s, 6));

        uint escFreq = (uint)(SummFreq(minContext) - heap[s + 1]);
        heap[s + 1] += 4;
        int adder = orderFall != 0 ? 1 : 0;
        heap[s + 1] = (byte)((heap[s + 1] + adder) >> 1);
        int sumFreq = heap[s + 1];

        int i = NumStats(minContext) - 1;
        do
        {
            s += 6;
            escFreq -= heap[s + 1];
            heap[s + 1] = (byte)((heap[s + 1] + adder) >> 1);
            sumFreq += heap[s + 1];
            if (heap[s + 1] > heap[s - 6 + 1])
            {
                int s1 = s;
                heap.AsSpan(s1, 6).CopyTo(tmp);
                do CopyState(s1, s1 - 6);
                while ((s1 -= 6) != stats && tmp[1] > heap[s1 - 6 + 1]);
                tmp.CopyTo(heap.AsSpan(s1, 6));
            }
        }
        while (--i != 0);

        if (heap[s + 1] == 0)
        {
            // Symbols whose count fell to zero leave the context.
            int numStats = NumStats(minContext);
            do { i++; s -= 6; } while (heap[s + 1] == 0);
            escFreq += (uint)i;
            U16(minContext, numStats - i);
            if (numStats - i == 1)
            {
                heap.AsSpan(stats, 6).CopyTo(tmp);
                do
                {
                    tmp[1] = (byte)(tmp[1] - (tmp[1] >> 1));
                    escFreq >>= 1;
                }
                while (escFreq > 1);
                InsertNode(stats, units2Indx[((numStats + 1) >> 1) - 1]);
                foundState = OneState(minContext);
                tmp.CopyTo(heap.AsSpan(foundState, 6));
                return;
            }
            int n0 = (numStats + 1) >> 1, n1 = (numStats - i + 1) >> 1;
            if (n0 != n1) U32(minContext + 4, ShrinkUnits(stats, n0, n1));
        }
        U16(minContext + 2, (int)(sumFreq + escFreq - (escFreq >> 1)));
        foundState = Stats(minContext);
    }

    private int MakeEscFreq(int numMasked, out uint escFreq)
    {
        int numStats = NumStats(minContext);
        int nonMasked = numStats - numMasked;
        if (numStats != 256)
        {
            int index = ns2Indx[nonMasked - 1] * 16
                + ((uint)nonMasked < (uint)(NumStats(Suffix(minContext)) - numStats) ? 1 : 0)
                + 2 * (SummFreq(minContext) < 11 * numStats ? 1 : 0)
                + 4 * (numMasked > nonMasked ? 1 : 0)
                + hiBitsFlag;
            ref See see = ref sees[index];
            int r = see.Summ >> see.Shift;
            see.Summ = (ushort)(see.Summ - r);
            escFreq = (uint)(r + (r == 0 ? 1 : 0));
            return index;
        }
        escFreq = 1;
        return DummySee;
    }

    private void UpdateSee(int index)
    {
        ref See see = ref sees[index];
        if (see.Shift < PeriodBits && --see.Count == 0)
        {
            see.Summ <<= 1;
            see.Count = (byte)(3 << see.Shift++);
        }
    }

    private int BinSummIndex()
    {
        int s = OneState(minContext);
        hiBitsFlag = hb2Flag[heap[foundState]];
        return (heap[s + 1] - 1) * 64 + prevSuccess + ns2BsIndx[NumStats(Suffix(minContext)) - 1]
            + hiBitsFlag + 2 * hb2Flag[heap[s]] + ((runLength >> 26) & 0x20);
    }

    private static int Mean(int prob) => (prob + (1 << (PeriodBits - 2))) >> PeriodBits;

    private void NextContext()
    {
        int c = Successor(foundState);
        if (orderFall == 0 && c > text)
            minContext = maxContext = c;
        else
            UpdateModel();
    }

    private void Update1()
    {
        int s = foundState;
        heap[s + 1] += 4;
        U16(minContext + 2, SummFreq(minContext) + 4);
        if (heap[s + 1] > heap[s - 6 + 1])
        {
            SwapStates(s, s - 6);
            foundState = s -= 6;
            if (heap[s + 1] > MaxFreq) Rescale();
        }
        NextContext();
    }

    private void Update1First()
    {
        prevSuccess = 2 * heap[foundState + 1] > SummFreq(minContext) ? 1 : 0;
        runLength += prevSuccess;
        U16(minContext + 2, SummFreq(minContext) + 4);
        if ((heap[foundState + 1] += 4) > MaxFreq) Rescale();
        NextContext();
    }

    private void UpdateBin()
    {
        if (heap[foundState + 1] < 128) heap[foundState + 1]++;
        prevSuccess = 1;
        runLength++;
        NextContext();
    }

    private void Update2()
    {
        heap[foundState + 1] += 4;
        U16(minContext + 2, SummFreq(minContext) + 4);
        if (heap[foundState + 1] > MaxFreq) Rescale();
        runLength = initRL;
        UpdateModel();
    }

    /// <summary>Decodes one symbol: 0 to 255, -1 for the end mark (an escape past the root), -2 for damaged data.</summary>
    protected int DecodeSymbol<TDecoder>(ref TDecoder rc) where TDecoder : struct, IPpmdRangeDecoder
    {
        Span<byte> masked = stackalloc byte[256];
        Span<int> ps = stackalloc int[256];
        // Unlike SharpCompress's RAR decoder, which returns -1 when the current context or its
        // statistics lie at or below the text pointer or past the heap end, this stub makes no
        // such pointer check before reading them; it returns -1 only for an escape past the root
        // and -2 when a count falls outside the total.
        if (NumStats(minContext) != 1)
        {
            int s = Stats(minContext);
            uint count = rc.GetThreshold((uint)SummFreq(minContext));
            uint hiCnt = heap[s + 1];
            if (count < hiCnt)
            {
                rc.Decode(0, heap[s + 1]);
                foundState = s;
                byte symbol = heap[s];
                Update1First();
                return symbol;
            }
            prevSuccess = 0;
            int i = NumStats(minContext) - 1;
            do
            {
                s += 6;
                if ((hiCnt += heap[s + 1]) > count)
                {
                    rc.Decode(hiCnt - heap[s + 1], heap[s + 1]);
                    foundState = s;
                    byte symbol = heap[s];
                    Update1();
                    return symbol;
                }
            }
            while (--i != 0);
            if (count >= SummFreq(minContext)) return -2;
            hiBitsFlag = hb2Flag[heap[foundState]];
            rc.Decode(hiCnt, (uint)SummFreq(minContext) - hiCnt);
            for (int n = NumStats(minContext), t = Stats(minContext); n > 0; n--, t += 6) masked[heap[t]] = 1;
        }
        else
        {
            int index = BinSummIndex();
            int prob = binSumm[index];
            if (rc.DecodeBit((uint)prob, IntBits + PeriodBits) == 0)
            {
                binSumm[index] = (ushort)(prob + (1 << IntBits) - Mean(prob));
                foundState = OneState(minContext);
                byte symbol = heap[foundState];
                UpdateBin();
                return symbol;
            }
            binSumm[index] = (ushort)(prob - Mean(prob));
            initEsc = ExpEscape[binSumm[index] >> 10];
            masked[heap[OneState(minContext)]] = 1;
            prevSuccess = 0;
        }

        while (true)
        {
            int numMasked = NumStats(minContext);
            do
            {
                orderFall++;
                if (Suffix(minContext) == 0) return -1;
                minContext = Suffix(minContext);
            }
            while (NumStats(minContext) == numMasked);

            uint hiCnt = 0;
            int s = Stats(minContext);
            int i = 0, num = NumStats(minContext) - numMasked;
            do
            {
                if (masked[heap[s]] == 0)
                {
                    hiCnt += heap[s + 1];
                    ps[i++] = s;
                }
                s += 6;
            }
            while (i != num);

            int see = MakeEscFreq(numMasked, out uint freqSum);
            freqSum += hiCnt;
            uint count = rc.GetThreshold(freqSum);
            if (count < hiCnt)
            {
                int k = 0;
                hiCnt = 0;
                while ((hiCnt += heap[ps[k] + 1]) <= count) k++;
                s = ps[k];
                rc.Decode(hiCnt - heap[s + 1], heap[s + 1]);
                UpdateSee(see);
                foundState = s;
                byte symbol = heap[s];
                Update2();
                return symbol;
            }
            if (count >= freqSum) return -2;
            rc.Decode(hiCnt, freqSum - hiCnt);
            sees[see].Summ = (ushort)(sees[see].Summ + freqSum);
            for (int k = 0; k < num; k++) masked[heap[ps[k]]] = 1;
        }
    }

    /// <summary>Encodes one symbol (0 to 255) through the 7z range encoder and updates the model.</summary>
    internal void EncodeSymbol(Ppmd7zRangeEncoder rc, int symbol)
    {
        Span<byte> masked = stackalloc byte[256];
        if (NumStats(minContext) != 1)
        {
            int s = Stats(minContext);
            uint total = (uint)SummFreq(minContext);
            if (heap[s] == symbol)
            {
                rc.Encode(0, heap[s + 1], total);
                foundState = s;
                Update1First();
                return;
            }
            prevSuccess = 0;
            uint sum = heap[s + 1];
            int i = NumStats(minContext) - 1;
            do
            {
                s += 6;
                if (heap[s] == symbol)
                {
                    rc.Encode(sum, heap[s + 1], total);
                    foundState = s;
                    Update1();
                    return;
                }
                sum += heap[s + 1];
            }
            while (--i != 0);
            hiBitsFlag = hb2Flag[heap[foundState]];
            for (int n = NumStats(minContext), t = Stats(minContext); n > 0; n--, t += 6) masked[heap[t]] = 1;
            rc.Encode(sum, total - sum, total);
        }
        else
        {
            int index = BinSummIndex();
            int prob = binSumm[index];
            int s = OneState(minContext);
            if (heap[s] == symbol)
            {
                rc.EncodeBit0((uint)prob);
                binSumm[index] = (ushort)(prob + (1 << IntBits) - Mean(prob));
                foundState = s;
                UpdateBin();
                return;
            }
            rc.EncodeBit1((uint)prob);
            binSumm[index] = (ushort)(prob - Mean(prob));
            initEsc = ExpEscape[binSumm[index] >> 10];
            masked[heap[s]] = 1;
            prevSuccess = 0;
        }

        while (true)
        {
            int numMasked = NumStats(minContext);
            do
            {
                orderFall++;
                // Past the root only the end mark remains; a byte never gets here.
                if (Suffix(minContext) == 0) return;
                minContext = Suffix(minContext);
            }
            while (NumStats(minContext) == numMasked);

            int see = MakeEscFreq(numMasked, out uint escFreq);
            int s = Stats(minContext);
            uint sum = 0;
            int i = NumStats(minContext);
            do
            {
                int current = heap[s];
                if (current == symbol)
                {
                    uint low = sum;
                    int found = s;
                    do
                    {
                        if (masked[heap[s]] == 0) sum += heap[s + 1];
                        s += 6;
                    }
                    while (--i != 0);
                    rc.Encode(low, heap[found + 1], sum + escFreq);
                    UpdateSee(see);
                    foundState = found;
                    Update2();
                    return;
                }
                if (masked[current] == 0) sum += heap[s + 1];
                masked[current] = 1;
                s += 6;
            }
            while (--i != 0);

            rc.Encode(sum, escFreq, sum + escFreq);
            sees[see].Summ = (ushort)(sees[see].Summ + sum + escFreq);
        }
    }
}

/// <summary>The model bound to one range decoder, which the caller starts and feeds.</summary>
internal sealed class PpmdModelH<TDecoder> : PpmdModelH where TDecoder : struct, IPpmdRangeDecoder
{
    /// <summary>The range decoder the symbols are read through.</summary>
    public TDecoder Coder;

    /// <inheritdoc cref="PpmdModelH.DecodeSymbol{T}(ref T)"/>
    public int DecodeSymbol() => DecodeSymbol(ref Coder);
}
