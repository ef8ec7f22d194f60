/*
 * Loads an MCU register definition and indexes its registers by the names used in GDB expressions.
 * SVD files are parsed, other paths are loaded as XML, and register sets from extra definition
 * files are appended, with load failures logged and skipped. While indexing, registers without a
 * GDB expression get one built from their address and a type chosen by byte size, and each
 * sub-register is linked to its parent, which sub-register writes rely on. The merged sets are
 * stored back into Definition.
 */
using System;
using System.Collections.Generic;

using BSPEngine;
using MeldeTia.Tools;

class RegisterCatalog
{
    /// <summary>
    /// Either a *.vgdbmcu, or an *.svd file
    /// </summary>
    public readonly MCUDefinition Definition;
    /// <summary>
    /// Maps a set prefix without trailing '.', '-' or '&gt;' characters to its HardwareRegisterSet,
    /// and prefix plus register name to its HardwareRegister; a later set overwrites an earlier one
    /// under the same key, so extra definitions win over the main one.
    /// </summary>
    public Dictionary<string, object> registersByExpression = new Dictionary<string, object>();

    public class TypeNameTable
    {
        /// <summary>
        /// Slot n-1 holds the type name for n bytes, covering sizes 1 to 8; slot 0 starts as
        /// unsigned char.
        /// </summary>
        string[] _Types = new string[8];

        public TypeNameTable()
        {
            _Types[0] = "unsigned char";
        }
        public void SetTypeName(string type, int size)
        {
            if (size > _Types.Length || size <= 0)
                return;
            _Types[size - 1] = type;
        }
        public string GetTypeName(int size)
        {
            if (size > _Types.Length || size == 0)
                return null;
            return _Types[size - 1];
        }
    }


    /// <param name="path">*.vgdbmcu or *.svd file path</param>
    /// <param name="initialTypes">Initial mappings from register byte sizes to unsigned types</param>
    public RegisterCatalog(string path, TypeNameTable initialTypes, string[] extraDefinitions = null)
    {
        if (path.EndsWith(".svd", StringComparison.InvariantCultureIgnoreCase))
        {
            using (Logger.Log3.Indent("Importing " + path, -1))
                Definition = McuDefinitionLoader.ParseSVD(path, "Imported definition");
        }
        else
            Definition = XmlTools.LoadObject<MCUDefinition>(path);
        if (Definition == null)
            throw new Exception("Cannot load MCU definition");

        List<HardwareRegisterSet> sets = new List<HardwareRegisterSet>();
        sets.AddRange(Definition.RegisterSets.EnsureNotNull());

        foreach (var extraDef in extraDefinitions.EnsureNotNull())
        {
            try
            {
                MCUDefinition extraRegs = XmlTools.LoadObject<MCUDefinition>(extraDef);
                sets.AddRange(extraRegs.RegisterSets.EnsureNotNull());
            }
            catch (Exception ex)
            {
                Logger.Log3.LogError(ex, "failed to load " + extraDef);
            }
        }

        foreach (var set in sets)
        {
            if (!string.IsNullOrEmpty(set.ExpressionPrefix))
                registersByExpression[set.ExpressionPrefix.TrimEnd('.', '-', '>')] = set;

            foreach (var reg in set.Registers)
            {
                var expr = reg.GDBExpression;
                // Registers with an Extension get no generated expression and are not indexed,
                // though their sub-registers are still linked below.
                if (reg.Extension == null)
                {
                    if (expr == null)
                    {
                        // For example, 12 bits round up to 2 bytes; with no type set for 2 bytes
                        // the expression casts the address to unsigned.
                        var byteSize = (reg.SizeInBits + 7) / 8;
                        var type = initialTypes.GetTypeName(byteSize) ?? "unsigned";
                        expr = string.Format("((*(({0} *){1:x})))", type, reg.Address);
                        reg.GDBExpression = expr;
                    }

                    var fullPath = set.ExpressionPrefix + reg.Name;
                    registersByExpression[fullPath] = reg;
                }

                if (reg.SubRegisters != null)
                {
                    foreach (var sr in reg.SubRegisters)
                        sr.ParentRegister = reg;
                }
            }
        }

        Definition.RegisterSets = sets.ToArray();
    }
}
