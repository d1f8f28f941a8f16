/*
 * Interprets an 8-bit instruction set one opcode at a time over caller-supplied memory read and
 * write delegates, keeping A, F, B, C, D, E, H, L, SP and PC as public state. Call pushes a
 * sentinel return address and runs until a return pops it, while RunInstructions runs a fixed
 * budget. Both loop through TryServiceInterrupt, a halt check and Step. Step decodes the two
 * register blocks arithmetically and everything else through a switch, handing the 0xCB prefix to
 * StepCb. The arithmetic helpers rewrite F with zero, subtract, half-carry and carry in its top
 * four bits.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace AuraHost.Services;

internal sealed class Lr35902Cpu
{
    /// <summary>
    /// Return address pushed by Call. When the routine's final return pops it into PC, RunUntilPc
    /// sees PC equal to it and stops; reaching this address by any other means ends the run the
    /// same way.
    /// </summary>
    private const ushort ReturnSentinel = 0xFFFF;
    /// <summary>
    /// Flag bits live in the upper nibble of F. The lower nibble is kept zero by AF, SetFlag and
    /// the mask at the end of Step.
    /// </summary>
    private const byte FlagZ = 0x80;
    private const byte FlagN = 0x40;
    private const byte FlagH = 0x20;
    private const byte FlagC = 0x10;
    /// <summary>
    /// Every memory access goes through these two delegates, including opcode and operand fetches,
    /// stack pushes and pops, and (HL) operands.
    /// </summary>
    private readonly Func<ushort, byte> _read;
    private readonly Action<ushort, byte> _write;
    /// <summary>
    /// Set by opcodes 0x76 and 0x10. Cleared by Call and by any nonzero pending interrupt mask,
    /// even while Ime is false.
    /// </summary>
    private bool _halted;

    public byte A { get; set; }
    public byte F { get; set; }
    public byte B { get; set; }
    public byte C { get; set; }
    public byte D { get; set; }
    public byte E { get; set; }
    public byte H { get; set; }
    public byte L { get; set; }
    public ushort SP { get; set; }
    public ushort PC { get; set; }
    public bool Ime { get; set; }
    /// <summary>
    /// Returns a bitmask of pending requests, of which only bits 0 to 4 can be serviced. A null
    /// provider means nothing is pending.
    /// </summary>
    public Func<byte>? InterruptPendingProvider { get; set; }
    /// <summary>
    /// Receives the single-bit mask of the request being serviced, before the return address is
    /// pushed.
    /// </summary>
    public Action<byte>? InterruptAcknowledge { get; set; }
    /// <summary>
    /// True after Call with address 0, or after RunUntilPc ended with PC at its stop address;
    /// RunInstructions always leaves it false.
    /// </summary>
    public bool LastCallReturned { get; private set; }
    public int LastRunInstructions { get; private set; }
    public int UnsupportedOpcodeCount { get; private set; }
    /// <summary>
    /// For 0xCB-prefixed instructions this holds the second byte, since StepCb overwrites it.
    /// </summary>
    public byte LastOpcode { get; private set; }
    public bool Halted => _halted;

    public ushort AF
    {
        // Reading drops the low nibble of F, so A=0x12 with F=0xBF gives 0x12B0.
        get => (ushort)((A << 8) | (F & 0xF0));
        set
        {
            A = (byte)(value >> 8);
            // The setter masks as well, so POP AF (0xF1) cannot put bits into the low nibble.
            F = (byte)(value & 0xF0);
        }
    }

    public ushort BC
    {
        get => (ushort)((B << 8) | C);
        set
        {
            B = (byte)(value >> 8);
            C = (byte)value;
        }
    }

    public ushort DE
    {
        get => (ushort)((D << 8) | E);
        set
        {
            D = (byte)(value >> 8);
            E = (byte)value;
        }
    }

    public ushort HL
    {
        get => (ushort)((H << 8) | L);
        set
        {
            H = (byte)(value >> 8);
            L = (byte)value;
        }
    }

    public Lr35902Cpu(Func<ushort, byte> read, Action<ushort, byte> write)
    {
        _read = read;
        _write = write;
    }

    /// <summary>
    /// Runs a subroutine at address until it returns, for at most maxInstructions steps, and
    /// returns the count executed. Address 0 means nothing runs, and the call counts as returned
    /// with zero instructions. When a is given it is loaded into A first. The sentinel is pushed on
    /// the current stack, so the caller's SP decides where its two bytes are written.
    /// </summary>
    public int Call(ushort address, byte? a, int maxInstructions)
    {
        if (address == 0)
        {
            LastCallReturned = true;
            LastRunInstructions = 0;
            return 0;
        }

        if (a.HasValue)
        {
            A = a.Value;
        }

        // Clears any halt left from an earlier run; otherwise the loop would break before the
        // first instruction when nothing is pending.
        _halted = false;
        Push(ReturnSentinel);
        PC = address;
        return RunUntilPc(ReturnSentinel, maxInstructions);
    }

    /// <summary>
    /// Executes until PC equals stopPc, the budget is used up, or the CPU halts with nothing
    /// pending. Servicing an interrupt counts as one instruction. A stopPc equal to the current PC
    /// runs nothing.
    /// </summary>
    public int RunUntilPc(ushort stopPc, int maxInstructions)
    {
        LastCallReturned = false;
        LastRunInstructions = 0;
        while (LastRunInstructions < maxInstructions && PC != stopPc)
        {
            // Checked before each instruction, so an interrupt can be taken right after EI (0xFB)
            // or RETI (0xD9) with no delay.
            if (TryServiceInterrupt())
            {
                LastRunInstructions++;
                continue;
            }

            // Only reached when no request is pending, because any pending mask clears the halt. A
            // halted CPU then ends the run early instead of spinning through the budget.
            if (_halted)
            {
                break;
            }

            Step();
            LastRunInstructions++;
        }

        LastCallReturned = PC == stopPc;
        return LastRunInstructions;
    }

    /// <summary>
    /// Same loop as RunUntilPc without a stop address. It runs the full maxInstructions steps
    /// unless the CPU halts with no pending request.
    /// </summary>
    public int RunInstructions(int maxInstructions)
    {
        LastCallReturned = false;
        LastRunInstructions = 0;
        while (LastRunInstructions < maxInstructions)
        {
            if (TryServiceInterrupt())
            {
                LastRunInstructions++;
                continue;
            }

            if (_halted)
            {
                break;
            }

            Step();
            LastRunInstructions++;
        }

        return LastRunInstructions;
    }

    /// <summary>
    /// Returns true only when a request was dispatched. A nonzero mask always wakes a halted CPU,
    /// but with Ime false it returns false and execution resumes after the halt. Example: pending
    /// 0x06 with Ime true picks bit 1, acknowledges mask 0x02, clears Ime, pushes PC and jumps to
    /// 0x0048.
    /// </summary>
    private bool TryServiceInterrupt()
    {
        var pending = InterruptPendingProvider?.Invoke() ?? 0;
        if (pending == 0)
        {
            return false;
        }

        if (_halted)
        {
            _halted = false;
        }

        if (!Ime)
        {
            return false;
        }

        // The lowest set bit wins, so bit 0 has the highest priority. Bits 5 to 7 are never
        // serviced, so a mask such as 0x20 returns false after the wake-up above.
        var bit = 0;
        while (bit < 5 && (pending & (1 << bit)) == 0)
        {
            bit++;
        }

        if (bit >= 5)
        {
            return false;
        }

        var mask = (byte)(1 << bit);
        InterruptAcknowledge?.Invoke(mask);
        // Cleared so the handler is not interrupted again until it re-enables interrupts, for
        // example with RETI.
        Ime = false;
        Push(PC);
        PC = (ushort)(0x0040 + bit * 8);
        return true;
    }

    /// <summary>
    /// Decodes one instruction. 0x40–0x7F load the register in bits 3–5 from the one in bits 0–2,
    /// in the order B, C, D, E, H, L, (HL), A. 0x80–0xBF apply the ALU operation in bits 3–5 to the
    /// source in bits 0–2. Example: 0x78 loads A (index 7) from B (index 0). Opcodes with no case,
    /// including 0x00, only consume their single byte.
    /// </summary>
    private void Step()
    {
        var opcode = Fetch8();
        LastOpcode = opcode;

        if (opcode >= 0x40 && opcode <= 0x7F)
        {
            // 0x76 sits where a load from (HL) into (HL) would be, and halts instead.
            if (opcode == 0x76)
            {
                _halted = true;
                return;
            }

            SetReg8((opcode >> 3) & 7, GetReg8(opcode & 7));
            return;
        }

        if (opcode >= 0x80 && opcode <= 0xBF)
        {
            ExecuteAlu((opcode >> 3) & 7, GetReg8(opcode & 7));
            return;
        }

        switch (opcode)
        {
            case 0x01: BC = Fetch16(); break;
            case 0x02: Write(BC, A); break;
            case 0x03: BC++; break;
            case 0x04: B = Inc8(B); break;
            case 0x05: B = Dec8(B); break;
            case 0x06: B = Fetch8(); break;
            // The accumulator rotate forms pass affectZero false, so Z is always cleared even for
            // a zero result, unlike the 0xCB versions.
            case 0x07: A = RotateLeftCircular(A, affectZero: false); break;
            case 0x08: Write16(Fetch16(), SP); break;
            case 0x09: AddHl(BC); break;
            case 0x0A: A = Read(BC); break;
            case 0x0B: BC--; break;
            case 0x0C: C = Inc8(C); break;
            case 0x0D: C = Dec8(C); break;
            case 0x0E: C = Fetch8(); break;
            case 0x0F: A = RotateRightCircular(A, affectZero: false); break;
            // Consumes one operand byte after the opcode, then halts like 0x76.
            case 0x10:
                Fetch8();
                _halted = true;
                break;
            case 0x11: DE = Fetch16(); break;
            case 0x12: Write(DE, A); break;
            case 0x13: DE++; break;
            case 0x14: D = Inc8(D); break;
            case 0x15: D = Dec8(D); break;
            case 0x16: D = Fetch8(); break;
            case 0x17: A = RotateLeft(A, affectZero: false); break;
            case 0x18: JumpRelative(true); break;
            case 0x19: AddHl(DE); break;
            case 0x1A: A = Read(DE); break;
            case 0x1B: DE--; break;
            case 0x1C: E = Inc8(E); break;
            case 0x1D: E = Dec8(E); break;
            case 0x1E: E = Fetch8(); break;
            case 0x1F: A = RotateRight(A, affectZero: false); break;
            case 0x20: JumpRelative(!GetFlag(FlagZ)); break;
            case 0x21: HL = Fetch16(); break;
            // Stores through HL, then steps HL by one; 0x2A, 0x32 and 0x3A do the same for loads
            // or with a decrement.
            case 0x22: Write(HL, A); HL++; break;
            case 0x23: HL++; break;
            case 0x24: H = Inc8(H); break;
            case 0x25: H = Dec8(H); break;
            case 0x26: H = Fetch8(); break;
            case 0x27: Daa(); break;
            case 0x28: JumpRelative(GetFlag(FlagZ)); break;
            case 0x29: AddHl(HL); break;
            case 0x2A: A = Read(HL); HL++; break;
            case 0x2B: HL--; break;
            case 0x2C: L = Inc8(L); break;
            case 0x2D: L = Dec8(L); break;
            case 0x2E: L = Fetch8(); break;
            case 0x2F:
                // Complement keeps Z and C and sets N and H.
                A = (byte)~A;
                SetFlag(FlagN, true);
                SetFlag(FlagH, true);
                break;
            case 0x30: JumpRelative(!GetFlag(FlagC)); break;
            case 0x31: SP = Fetch16(); break;
            case 0x32: Write(HL, A); HL--; break;
            case 0x33: SP++; break;
            case 0x34: Write(HL, Inc8(Read(HL))); break;
            case 0x35: Write(HL, Dec8(Read(HL))); break;
            case 0x36: Write(HL, Fetch8()); break;
            case 0x37:
                // Sets carry, clears N and H, and keeps Z; 0x3F below inverts carry the same way.
                SetFlag(FlagN, false);
                SetFlag(FlagH, false);
                SetFlag(FlagC, true);
                break;
            case 0x38: JumpRelative(GetFlag(FlagC)); break;
            case 0x39: AddHl(SP); break;
            case 0x3A: A = Read(HL); HL--; break;
            case 0x3B: SP--; break;
            case 0x3C: A = Inc8(A); break;
            case 0x3D: A = Dec8(A); break;
            case 0x3E: A = Fetch8(); break;
            case 0x3F:
                SetFlag(FlagN, false);
                SetFlag(FlagH, false);
                SetFlag(FlagC, !GetFlag(FlagC));
                break;

            case 0xC0: ReturnIf(!GetFlag(FlagZ)); break;
            case 0xC1: BC = Pop(); break;
            case 0xC2: JumpAbsoluteIf(!GetFlag(FlagZ)); break;
            case 0xC3: PC = Fetch16(); break;
            case 0xC4: CallIf(!GetFlag(FlagZ)); break;
            case 0xC5: Push(BC); break;
            case 0xC6: AddA(Fetch8(), withCarry: false); break;
            case 0xC7: Restart(0x00); break;
            case 0xC8: ReturnIf(GetFlag(FlagZ)); break;
            // Plain return. When it pops ReturnSentinel, the run loop started by Call stops on its
            // next check.
            case 0xC9: PC = Pop(); break;
            case 0xCA: JumpAbsoluteIf(GetFlag(FlagZ)); break;
            case 0xCB: StepCb(); break;
            case 0xCC: CallIf(GetFlag(FlagZ)); break;
            // The one-argument Call overload pushes the address after the operand and jumps.
            case 0xCD: Call(Fetch16()); break;
            case 0xCE: AddA(Fetch8(), withCarry: true); break;
            case 0xCF: Restart(0x08); break;
            case 0xD0: ReturnIf(!GetFlag(FlagC)); break;
            case 0xD1: DE = Pop(); break;
            case 0xD2: JumpAbsoluteIf(!GetFlag(FlagC)); break;
            case 0xD4: CallIf(!GetFlag(FlagC)); break;
            case 0xD5: Push(DE); break;
            case 0xD6: SubA(Fetch8(), withCarry: false); break;
            case 0xD7: Restart(0x10); break;
            case 0xD8: ReturnIf(GetFlag(FlagC)); break;
            // Return that re-enables interrupts immediately after popping PC.
            case 0xD9: PC = Pop(); Ime = true; break;
            case 0xDA: JumpAbsoluteIf(GetFlag(FlagC)); break;
            case 0xDC: CallIf(GetFlag(FlagC)); break;
            case 0xDE: SubA(Fetch8(), withCarry: true); break;
            case 0xDF: Restart(0x18); break;
            // High-page access ORs the operand onto 0xFF00, so operand 0x44 addresses 0xFF44.
            case 0xE0: Write((ushort)(0xFF00 | Fetch8()), A); break;
            case 0xE1: HL = Pop(); break;
            case 0xE2: Write((ushort)(0xFF00 | C), A); break;
            case 0xE5: Push(HL); break;
            case 0xE6: AndA(Fetch8()); break;
            case 0xE7: Restart(0x20); break;
            case 0xE8: SP = AddSignedToSp(SP, Fetch8()); break;
            case 0xE9: PC = HL; break;
            case 0xEA: Write(Fetch16(), A); break;
            case 0xEE: XorA(Fetch8()); break;
            case 0xEF: Restart(0x28); break;
            case 0xF0: A = Read((ushort)(0xFF00 | Fetch8())); break;
            case 0xF1: AF = Pop(); break;
            case 0xF2: A = Read((ushort)(0xFF00 | C)); break;
            case 0xF3: Ime = false; break;
            case 0xF5: Push(AF); break;
            case 0xF6: OrA(Fetch8()); break;
            case 0xF7: Restart(0x30); break;
            // Same signed add as 0xE8, but the sum goes into HL and SP is unchanged.
            case 0xF8: HL = AddSignedToSp(SP, Fetch8()); break;
            case 0xF9: SP = HL; break;
            case 0xFA: A = Read(Fetch16()); break;
            case 0xFB: Ime = true; break;
            case 0xFE: CompareA(Fetch8()); break;
            case 0xFF: Restart(0x38); break;

            // Undefined opcodes are counted and otherwise skipped as one-byte no-ops. PC already
            // points at the next byte, so execution continues there.
            case 0xD3:
            case 0xDB:
            case 0xDD:
            case 0xE3:
            case 0xE4:
            case 0xEB:
            case 0xEC:
            case 0xED:
            case 0xF4:
            case 0xFC:
            case 0xFD:
                UnsupportedOpcodeCount++;
                break;
        }

        // Keeps the low nibble of F zero after every opcode, including those decoded by StepCb.
        F &= 0xF0;
    }

    /// <summary>
    /// Decodes the byte after 0xCB. Bits 6–7 select the group (shift/rotate, test, reset, set),
    /// bits 3–5 the shift kind or bit number, and bits 0–2 the operand in GetReg8 order. Example:
    /// 0x7C is group 1, bit 7, register H, so it tests bit 7 of H.
    /// </summary>
    private void StepCb()
    {
        var opcode = Fetch8();
        LastOpcode = opcode;
        var reg = opcode & 7;
        // The operand is read before the group is known. For index 6, memory at HL is read even by
        // the set and reset groups, then written back once by SetReg8.
        var value = GetReg8(reg);
        var group = opcode >> 6;
        var bit = (opcode >> 3) & 7;

        switch (group)
        {
            case 0:
                var rotated = bit switch
                {
                    0 => RotateLeftCircular(value, true),
                    1 => RotateRightCircular(value, true),
                    2 => RotateLeft(value, true),
                    3 => RotateRight(value, true),
                    4 => ShiftLeftArithmetic(value),
                    5 => ShiftRightArithmetic(value),
                    6 => Swap(value),
                    _ => ShiftRightLogical(value)
                };
                SetReg8(reg, rotated);
                break;
            case 1:
                // Bit test: Z is set when the bit is clear, H is set, N is cleared and C is kept.
                // The register is not written.
                F = (byte)((F & FlagC) | FlagH | ((value & (1 << bit)) == 0 ? FlagZ : 0));
                break;
            case 2:
                SetReg8(reg, (byte)(value & ~(1 << bit)));
                break;
            case 3:
                SetReg8(reg, (byte)(value | (1 << bit)));
                break;
        }
    }

    private byte Fetch8()
    {
        var value = Read(PC);
        // PC wraps from 0xFFFF to 0x0000 as a ushort.
        PC++;
        return value;
    }

    /// <summary>
    /// Operands are little-endian: bytes 0x34 then 0x12 give 0x1234.
    /// </summary>
    private ushort Fetch16()
    {
        var low = Fetch8();
        var high = Fetch8();
        return (ushort)(low | (high << 8));
    }

    private byte Read(ushort address) => _read(address);
    private void Write(ushort address, byte value) => _write(address, value);

    /// <summary>
    /// The low byte goes to address and the high byte to address+1, the same order Fetch16 reads.
    /// </summary>
    private void Write16(ushort address, ushort value)
    {
        Write(address, (byte)value);
        Write((ushort)(address + 1), (byte)(value >> 8));
    }

    /// <summary>
    /// Index 6 means the byte in memory at HL, so any decode that uses it costs a read through the
    /// delegate.
    /// </summary>
    private byte GetReg8(int index) => index switch
    {
        0 => B,
        1 => C,
        2 => D,
        3 => E,
        4 => H,
        5 => L,
        6 => Read(HL),
        _ => A
    };

    private void SetReg8(int index, byte value)
    {
        switch (index)
        {
            case 0: B = value; break;
            case 1: C = value; break;
            case 2: D = value; break;
            case 3: E = value; break;
            case 4: H = value; break;
            case 5: L = value; break;
            case 6: Write(HL, value); break;
            default: A = value; break;
        }
    }

    /// <summary>
    /// Carry is preserved and N cleared. H is set when the low nibble overflows: 0x0F becomes 0x10
    /// with H, and 0xFF becomes 0x00 with Z and H.
    /// </summary>
    private byte Inc8(byte value)
    {
        var result = (byte)(value + 1);
        F = (byte)((F & FlagC) | (result == 0 ? FlagZ : 0) | (((value & 0x0F) + 1 > 0x0F) ? FlagH : 0));
        return result;
    }

    /// <summary>
    /// Carry is preserved and N set. H marks a borrow from bit 4: 0x10 becomes 0x0F with H, and
    /// 0x01 becomes 0x00 with Z.
    /// </summary>
    private byte Dec8(byte value)
    {
        var result = (byte)(value - 1);
        F = (byte)((F & FlagC) | FlagN | (result == 0 ? FlagZ : 0) | (((value & 0x0F) == 0) ? FlagH : 0));
        return result;
    }

    /// <summary>
    /// 16-bit add into HL. Z is kept, N is cleared, H is the carry out of bit 11 and C the carry
    /// out of bit 15. Example: 0x0FFF + 0x0001 sets H only, while 0xFFFF + 0x0001 gives 0x0000 with
    /// H and C.
    /// </summary>
    private void AddHl(ushort value)
    {
        var hl = HL;
        var result = hl + value;
        F = (byte)((F & FlagZ) | (((hl & 0x0FFF) + (value & 0x0FFF) > 0x0FFF) ? FlagH : 0) | (result > 0xFFFF ? FlagC : 0));
        HL = (ushort)result;
    }

    /// <summary>
    /// Adds the immediate as a signed offset, but H and C come from adding it unsigned to the low
    /// byte, and Z and N are cleared. Example: SP 0x0001 with immediate 0xFF (-1) gives 0x0000 with
    /// both H and C set.
    /// </summary>
    private ushort AddSignedToSp(ushort value, byte immediate)
    {
        var signed = unchecked((sbyte)immediate);
        var result = value + signed;
        F = (byte)(
            (((value & 0x0F) + (immediate & 0x0F) > 0x0F) ? FlagH : 0) |
            (((value & 0xFF) + immediate > 0xFF) ? FlagC : 0));
        return (ushort)result;
    }

    /// <summary>
    /// op is bits 3–5 of the opcode: add, add with carry, subtract, subtract with carry, and, xor,
    /// or, compare.
    /// </summary>
    private void ExecuteAlu(int op, byte value)
    {
        switch (op)
        {
            case 0: AddA(value, false); break;
            case 1: AddA(value, true); break;
            case 2: SubA(value, false); break;
            case 3: SubA(value, true); break;
            case 4: AndA(value); break;
            case 5: XorA(value); break;
            case 6: OrA(value); break;
            case 7: CompareA(value); break;
        }
    }

    /// <summary>
    /// Computes in int so the carry out of bit 7 is visible before truncation. Example: A=0xF8 plus
    /// 0x08 gives 0x100, stored as 0x00 with Z, H and C set.
    /// </summary>
    private void AddA(byte value, bool withCarry)
    {
        var carry = withCarry && GetFlag(FlagC) ? 1 : 0;
        var result = A + value + carry;
        F = (byte)(
            ((result & 0xFF) == 0 ? FlagZ : 0) |
            (((A & 0x0F) + (value & 0x0F) + carry > 0x0F) ? FlagH : 0) |
            (result > 0xFF ? FlagC : 0));
        A = (byte)result;
    }

    /// <summary>
    /// Negative intermediate results mark borrows. A=0x10 minus 0x01 gives 0x0F with N and H set
    /// and C clear; A=0x00 minus 0x01 gives 0xFF with N, H and C set.
    /// </summary>
    private void SubA(byte value, bool withCarry)
    {
        var carry = withCarry && GetFlag(FlagC) ? 1 : 0;
        var result = A - value - carry;
        F = (byte)(
            FlagN |
            (((byte)result == 0) ? FlagZ : 0) |
            (((A & 0x0F) - (value & 0x0F) - carry < 0) ? FlagH : 0) |
            (result < 0 ? FlagC : 0));
        A = (byte)result;
    }

    /// <summary>
    /// And always sets H and clears N and C; xor and or below clear everything but Z.
    /// </summary>
    private void AndA(byte value)
    {
        A &= value;
        F = (byte)((A == 0 ? FlagZ : 0) | FlagH);
    }

    private void XorA(byte value)
    {
        A ^= value;
        F = A == 0 ? FlagZ : (byte)0;
    }

    private void OrA(byte value)
    {
        A |= value;
        F = A == 0 ? FlagZ : (byte)0;
    }

    /// <summary>
    /// Same flags as SubA without carry-in, but A is left unchanged. A=0x05 compared with 0x05 sets
    /// only Z and N.
    /// </summary>
    private void CompareA(byte value)
    {
        var result = A - value;
        F = (byte)(
            FlagN |
            (((byte)result == 0) ? FlagZ : 0) |
            (((A & 0x0F) < (value & 0x0F)) ? FlagH : 0) |
            ((A < value) ? FlagC : 0));
    }

    /// <summary>
    /// Bit 7 goes both to bit 0 and to C, and N and H are cleared. affectZero false forces Z off.
    /// </summary>
    private byte RotateLeftCircular(byte value, bool affectZero)
    {
        var carry = (value & 0x80) != 0;
        var result = (byte)((value << 1) | (carry ? 1 : 0));
        F = (byte)(((affectZero && result == 0) ? FlagZ : 0) | (carry ? FlagC : 0));
        return result;
    }

    private byte RotateRightCircular(byte value, bool affectZero)
    {
        var carry = (value & 0x01) != 0;
        var result = (byte)((value >> 1) | (carry ? 0x80 : 0));
        F = (byte)(((affectZero && result == 0) ? FlagZ : 0) | (carry ? FlagC : 0));
        return result;
    }

    /// <summary>
    /// Rotates through carry: the old C enters bit 0 and bit 7 becomes the new C. Example: 0x80
    /// with C clear gives 0x00 and C set.
    /// </summary>
    private byte RotateLeft(byte value, bool affectZero)
    {
        var oldCarry = GetFlag(FlagC) ? 1 : 0;
        var carry = (value & 0x80) != 0;
        var result = (byte)((value << 1) | oldCarry);
        F = (byte)(((affectZero && result == 0) ? FlagZ : 0) | (carry ? FlagC : 0));
        return result;
    }

    /// <summary>
    /// Mirror of RotateLeft: the old C enters bit 7 and bit 0 becomes the new C.
    /// </summary>
    private byte RotateRight(byte value, bool affectZero)
    {
        var oldCarry = GetFlag(FlagC) ? 0x80 : 0;
        var carry = (value & 0x01) != 0;
        var result = (byte)((value >> 1) | oldCarry);
        F = (byte)(((affectZero && result == 0) ? FlagZ : 0) | (carry ? FlagC : 0));
        return result;
    }

    private byte ShiftLeftArithmetic(byte value)
    {
        var carry = (value & 0x80) != 0;
        var result = (byte)(value << 1);
        F = (byte)(((result == 0) ? FlagZ : 0) | (carry ? FlagC : 0));
        return result;
    }

    /// <summary>
    /// Keeps bit 7, so the sign is preserved: 0x81 gives 0xC0 with C set.
    /// </summary>
    private byte ShiftRightArithmetic(byte value)
    {
        var carry = (value & 0x01) != 0;
        var result = (byte)((value >> 1) | (value & 0x80));
        F = (byte)(((result == 0) ? FlagZ : 0) | (carry ? FlagC : 0));
        return result;
    }

    /// <summary>
    /// Unlike ShiftRightArithmetic, bit 7 becomes 0: 0x81 gives 0x40 with C set.
    /// </summary>
    private byte ShiftRightLogical(byte value)
    {
        var carry = (value & 0x01) != 0;
        var result = (byte)(value >> 1);
        F = (byte)(((result == 0) ? FlagZ : 0) | (carry ? FlagC : 0));
        return result;
    }

    /// <summary>
    /// Exchanges nibbles and clears N, H and C, so 0xA5 gives 0x5A.
    /// </summary>
    private byte Swap(byte value)
    {
        var result = (byte)((value << 4) | (value >> 4));
        F = result == 0 ? FlagZ : (byte)0;
        return result;
    }

    /// <summary>
    /// Corrects A after a binary add or subtract of two BCD values, using N to tell which. After an
    /// add, a low nibble above 9 or H adds 0x06, and A above 0x99 or C adds 0x60 and sets C.
    /// Example: 0x15 + 0x27 leaves 0x3C with H clear. The low nibble C is above 9, so 0x06 is
    /// added, giving 0x42.
    /// </summary>
    private void Daa()
    {
        var a = A;
        var adjust = 0;
        var carry = false;

        if (GetFlag(FlagH) || (!GetFlag(FlagN) && (a & 0x0F) > 9))
        {
            adjust |= 0x06;
        }

        if (GetFlag(FlagC) || (!GetFlag(FlagN) && a > 0x99))
        {
            adjust |= 0x60;
            carry = true;
        }

        a = GetFlag(FlagN) ? (byte)(a - adjust) : (byte)(a + adjust);
        A = a;
        // N is kept and H cleared. C reports whether the 0x60 correction was applied.
        F = (byte)((F & FlagN) | (a == 0 ? FlagZ : 0) | (carry ? FlagC : 0));
    }

    /// <summary>
    /// The offset byte is fetched even when the branch is not taken, so PC always skips the
    /// operand. A taken branch is relative to the address after the operand, so offset 0xFE (-2)
    /// jumps back to the opcode itself.
    /// </summary>
    private void JumpRelative(bool condition)
    {
        var offset = unchecked((sbyte)Fetch8());
        if (condition)
        {
            PC = (ushort)(PC + offset);
        }
    }

    /// <summary>
    /// Fetches both target bytes whatever the condition, keeping PC aligned with the next
    /// instruction.
    /// </summary>
    private void JumpAbsoluteIf(bool condition)
    {
        var target = Fetch16();
        if (condition)
        {
            PC = target;
        }
    }

    private void CallIf(bool condition)
    {
        var target = Fetch16();
        if (condition)
        {
            Call(target);
        }
    }

    /// <summary>
    /// Pushes the address after the operand bytes, which a later return pops.
    /// </summary>
    private void Call(ushort address)
    {
        Push(PC);
        PC = address;
    }

    private void ReturnIf(bool condition)
    {
        if (condition)
        {
            PC = Pop();
        }
    }

    /// <summary>
    /// Single-byte call to a fixed low vector; the pushed PC already points past the opcode.
    /// </summary>
    private void Restart(byte vector)
    {
        Push(PC);
        PC = vector;
    }

    /// <summary>
    /// The stack grows downward, high byte first. With SP=0xFFFE, pushing 0x1234 writes 0x12 at
    /// 0xFFFD and 0x34 at 0xFFFC, leaving SP at 0xFFFC.
    /// </summary>
    private void Push(ushort value)
    {
        SP--;
        Write(SP, (byte)(value >> 8));
        SP--;
        Write(SP, (byte)value);
    }

    /// <summary>
    /// Reverse of Push: the low byte comes from SP and the high byte from SP+1, leaving SP two
    /// higher.
    /// </summary>
    private ushort Pop()
    {
        var low = Read(SP);
        SP++;
        var high = Read(SP);
        SP++;
        return (ushort)(low | (high << 8));
    }

    private bool GetFlag(byte flag) => (F & flag) != 0;

    /// <summary>
    /// Masks after each change so the low nibble of F stays zero.
    /// </summary>
    private void SetFlag(byte flag, bool enabled)
    {
        F = enabled ? (byte)(F | flag) : (byte)(F & ~flag);
        F &= 0xF0;
    }
}

/// <summary>
/// Positional record holding four values, with no members beyond those records generate.
/// </summary>
internal sealed record MdxHeader(
    string Title,
    string PdxName,
    int BodyOffset,
    int TrackCount);
