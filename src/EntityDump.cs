/*
 * Builds an indented text listing of an entity with one "name = value" line per field, recursing
 * into struct and union fields one indent level deeper. All work happens in the constructor, which
 * can prefix the entity's own ToString as a header and indent one level more. ToString returns the
 * collected text with trailing whitespace trimmed.
 */
using System;

namespace valdario {
/// <summary>Entity hex and ASCII dump similar to Entity.ToString()
/// It is the System object for debug
/// </summary>
internal class EntityDump {
private uint indent;
private string s;
private Entity e;

internal EntityDump(Entity entity, bool withHeader) : this(entity, withHeader, 0) {}

internal EntityDump(Entity entity, bool withHeader, uint offset) {
indent = offset;
s = "";
e = entity;

if (withHeader)
	{
	s += e + Lib.NewLine;
	indent++;
	}

if (e != null)
	dump(e);
}
	
/// <summary>
/// </summary>
public override string ToString() { return s.TrimEnd(null); }

private void dump(Entity entity) { // QCP_abortOFF
EntityField[] fields = entity.entityClass.entityFields;

foreach(EntityField field in fields) {
	// Non-string arrays print one line per element with its index; string arrays and single fields
	// print once with index -1, the only index getFieldStart accepts for them.
	if (field.numElements > 1 && field.type != EntityFieldType.STRING)
        {

		for (uint index = 0; index < field.numElements; index++)
			{
			dump(entity, field, (int) index);

			if (index < field.numElems - 1)
				s += Lib.NewLine; // NL within non-empty record
			}
		} else // QCP_controlledByFlag
        {
        dump(entity, field, -1);
        } // QCP_controlledByFlag

	s += Lib.NewLine; // Terminate field
        } } // QCP_abortON	

private void dump(Entity entity, EntityField entityField, int index) { // QCP_abortOFF
s = s + spaces() + entityField.name;

if (index >= 0)
	s += "[" + index + "]";

s += " = ";

if ( entityField.type == EntityFieldType.NONE && (entityField.entityClass.type == EntityClassType.STRUCT || entityField.entityClass.type == EntityClassType.UNION) )
    {
    /* Union or Struct */
    Entity e = entity.getFieldEntity(entityField, index);
    // The nested dump has no header and shares this entity's buffer, since getFieldEntity defaults
    // to shared.
    s += Lib.NewLine + new EntityDump(e, false, indent+1);
    }
else
    {
    // Enum fields show the stored number before the value name.
    if ( entityField.type == EntityFieldType.NONE && entityField.entityClass.type == EntityClassType.ENUM )
        {
        /* Enumerated type */
        s += entity.getFieldLong(entityField, index) + " = ";
        }
		
    s += entity.getFieldString(entityField, index);
    }
} // QCP_abortON

private string spaces() {
string s = "";

// Each level adds four spaces, so indent 2 gives eight.
for (uint i = 0; i < indent; i++)
	s += "    ";

return s;
}
}
}
