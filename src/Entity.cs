using System;

namespace valdario {

/// <summary>
/// <br><br> Entity has a EntityClass and can contain a data buffer, containing instance data of this EntityClass.
/// The EntityClass can be asked for the EntityField's like width and offset (so that the programmer can compose his own instance of a data buffer)
/// or an Entity buffer can be constructed as a member of this class with all the methods defined within this class for accessing the data.
/// TorsaRia C++ internal implementation uses Skobj that is a class definition followed by the C structure with a data buffer whose content can be retrieved by
/// the methods of the class.
/// <br>This implementation splits this class in a EntityClass and a Entity class.<br></br>
/// This Entity implementation (.NET) contains a EntityClass and an Entity, so that an Entity can be constructed from the EntityClass or from the class name.
/// In addition, two Entities can point to the same data buffer with the <code>new Entity(Entity entity, true)</code>, they are said shared.
/// <br>Example:<br></br>You can create a .NET structure from an Entity with<br></br><code>struct s { public int i; public char c[3];};<br></br>s[] SK = (s[])Marshal.PtrToStructure(new Entity("sk").getData(), typeof(s));</code>
/// </summary>
public class Entity : System.ICloneable, IDump {
///// <summary> Links the EntityClass to this Entity
/// </summary>
internal readonly EntityClass ec;

///// <summary>
/// Start index of the data within the data buffer
/// </summary>
internal readonly uint dataStart;

///// <summary>
/// Buffer containing the instance data of this .NET Torsaria
/// </summary>
internal readonly byte[] data;

/// <summary>
/// When true, data is the caller's buffer and dataStart is this entity's offset in it, so writes
/// through any entity sharing it are seen by all of them.
/// </summary>
private readonly bool iamShared;

/// <summary> Constructs an Entity from an EntityClass object
/// </summary>
/// <param name="entityClass">EntityClass (*)
/// </param>
/// <param name="initialData">initial data buffer. null->zero init
/// </param>
/// <param name="start">should be 0 for non-shared objects
/// </param>
/// <param name="shared">shared entity
/// </param>
private Entity(EntityClass entityClass, byte[] initialData, uint start, bool shared) { // QCP_abortOFF
// The null check must come first because the size check below reads entityClass.size.
try {
if (entityClass == null) throw new TorsaRiaException(Error.noSuchEntityClass, "null EntityClass");

// A shared entity has no buffer of its own, so it cannot be created without one to point into.
if (shared && initialData == null) throw new TorsaRiaException(Error.invalidArgument, "shared is true but no initialData was given");

// The class's bytes must fit in initialData after start. For example, size 12 at start 8 needs a
// buffer of at least 20 bytes.
if (initialData != null && start + entityClass.size > initialData.Length)
    throw new TorsaRiaException(Error.invalidArgument, "start value "
                                   + start + " and initialData length "
                                   + initialData.Length + " are not congruent with "
                                   + entityClass.name + " size " + entityClass.size);

iamShared = shared;
ec = entityClass;

// Shared keeps the caller's buffer and offset. Non-shared owns a buffer of exactly ec.size bytes,
// so its dataStart is always 0.
if (iamShared) {
    dataStart = start;
    data = initialData;
} else {
    dataStart = 0;
    data = new byte[ec.size]; // fill by zero, torsaria standard.
    // Only ec.size bytes from start are copied; the rest of initialData is ignored and later
    // changes to it are not seen.
    if (initialData != null)
         Array.Copy(initialData, start, data, 0, ec.size);
}
}finally { } // QCP_abortON
} // constructor

/// <summary> Constructs an Entity from an EntityClass object already allocated
/// <br>This construction is deterministic</br>
/// </summary>
/// <param name="entityClass">EntityClass (*)
/// </param>
/// @pre entityClass != null
/// @post getEntityClass() == entityClass
/// @post buffer is filled by zero
public Entity(EntityClass entityClass) : this(entityClass, null, 0, false) {}


/// <summary> Constructs an Entity from a TorsaRia dataclass name (className)
/// <br>This construction is not deterministic</br>
/// several versions of className can be resolved first is FTGetModuleSkel(), then FTGetGDIPSkel()
/// in this order. To make the correct choice, you can use Entity(uint classId, String className)
/// </summary>
/// <param name="className">TorsaRia dataclass name
/// </param>
//@pre className not null and consistent with TorsaRia dataclass
//@post  buffer is filled by zero
public Entity(string className) : this(EntityClass.getEntityClassChecked(0, className), null, 0, false) {}


/// <summary> Constructs an Entity from TorsaRia typeid class id
/// <br>
/// This construction is considered deterministic,
/// as GetModuleSkel is read first then GDIP and not the inverse.
/// You can make this ambiguous if you provide the classname also in the constructor.
/// </br>
/// </summary>
/// <param name="classId">Typeid of the dataclass (skel_src, skel_db, skel_libr, gdip, ..)
/// </param>
/// <post>buffer is filled by zero</post>
public Entity(uint classId) : this(EntityClass.getEntityClassChecked(classId, null), null, 0, false) {}


/// <summary>constructs an Entity from (class typeid, class name), ref can be null or empty
/// </summary>
/// <param name="classId">typeid or NEUTRAL_TYPE_ID for arrays
/// </param>
/// <param name="className">name of class
/// </param>
//@post buffer is filled by zero
//@post getEntityClass() != null
public Entity(uint classId, string className) : this(EntityClass.getEntityClassChecked(classId, className), null, 0, false) {}


/// <summary>entity built from another entity
/// </summary>
/// <param name="entity"> entity to copy from
/// </param>
/// <param name="shared">the new entity is shared or not
/// </param>
public Entity(Entity entity, bool shared) : this(entity == null ? null : entity.ec, entity == null ? null : entity.data, entity == null ? 0 : entity.dataStart, shared)  {

}

/// <summary>entity built from another entity, shared if the given entity is shared.
/// </summary>
/// <param name="entity"> entity to copy from
/// </param>
public Entity(Entity entity) : this(entity, entity != null && entity.iamShared) {

}

/// <summary>general constructor by entity id or entity class name
/// </summary>
/// <param name="classId">entity id or 0
/// </param>
/// <param name="className">entity name or null or ""
/// </param>
/// <param name="initialData">initial data buffer, copied. null->zero init
/// </param>
/// <param name="start">start of the data in initialData
/// </param>
public Entity(uint classId, string className, byte[] initialData, uint start) : this(EntityClass.getEntityClassChecked(classId, className), initialData, start, false) {}

/// <summary>Special constructor
/// </summary>
internal Entity(string className, byte[] initialData, uint start) : this(EntityClass.getEntityClassChecked(0, className), initialData, start, false) {}

/// <summary>
/// The internal constructors always copy initialData and never share it.
/// </summary>
internal Entity(uint classId, byte[] initialData, uint start) : this(EntityClass.getEntityClassChecked(classId, null), initialData, start, false) {}

/// <summary>clone the Entity, with the Clone.isShared() == isShared()
/// </summary>
/// <returns> identical structure of the entity, sharing the buffer only if this entity is shared
/// </returns>
public virtual object Clone() {
    // A shared clone points at the same buffer and offset. A non-shared clone gets its own copy of
    // this entity's ec.size bytes.
    return new Entity(this, iamShared);
}


/// <summary> Getting EntityClass object from Entity
/// </summary>
/// <returns>related EntityClass
/// </returns>
public virtual EntityClass entityClass {
    get {
        return ec;
    }
}

public virtual bool isShared { get { return iamShared; } }

/// <summary> Copy the .NET buffer data
/// </summary>
/// <returns>a copy of the required part (size bytes).
/// </returns>
public virtual byte[] bytes {
    // This returns a copy, so changing the returned array does not change the entity. Use the
    // setter to write.
    get {
        // copy the required part of the byte array
        byte[] dataCopy = new byte[ec.size];
        Array.Copy(data, dataStart, dataCopy, 0, ec.size);
        return dataCopy;
    }

    // The value must be exactly ec.size bytes. It is written at dataStart, so a shared entity also
    // changes the buffer of every entity sharing it.
    set {
        if (value == null) throw new TorsaRiaException(Error.invalidArgument, "null value");

        if (value.Length != ec.size) throw new TorsaRiaException(Error.invalidArgument, "value size "
                                                                    + value.Length + " != " + ec.name
                                                                    + " size " + ec.size);
        Array.Copy(value, 0, data, dataStart, ec.size);
    }
}

/// <summary> Get the numerical value as long or int at index of a (multi-)union/struct/array TorsaRia field.
/// If type is INT, SHORT, LONG, CHAR
/// <br></br>
/// <br>Or</br>
/// <br>Get a #'d enum field, begining at this[index]</br>
/// <br>Other fields number types are unsigned or unsigned time/date</br>
/// </summary>
/// <param name="field">field
/// </param>
/// <param name="index">matrix index
/// </param>
virtual public long getFieldLong(EntityField field, int index) // QCP_abortOFF
{ return getFieldLong(field, null, index);
  } // QCP_abortON


/// <summary> homogenous getter
/// </summary>
/// <param name="field">simplified and accessible reference of the field
/// </param>
/// <returns>field'value converted in a long
/// </returns>
virtual public long getFieldLong(EntityField field) {return getFieldLong(field, null, -1); } // default index

/// <summary>compute ref if not given and find index if not given</summary>
/// <param name="fieldName">to compute ref
/// </param>
/// <param name="index">to find field's index
/// </param>
/// <returns>getter value for field fieldName[index] or fieldName.fname or index if fieldName.index</returns>
virtual public long getFieldLong(string fieldName, int index) { return getFieldLong(null, fieldName, index); } // default index

/// <summary>compute ref if not given and find index if not given</summary>
/// <param name="fieldName">to compute ref
/// </param>
/// <returns>getter value for field fieldName.fname</returns>
virtual public long getFieldLong(string fieldName) {return getFieldLong(null, fieldName, -1); } // default index

/// <summary>
/// Callers pass either ef or a field name; getFieldStart resolves the name and checks the index.
/// The field type decides whether bytes are zero-extended or sign-extended.
/// </summary>
private long getFieldLong (EntityField ef, string field, int index) {

uint start = getFieldStart(field, index, ref ef);
   
switch( ef.pType ){
default: throw new InternalError("pType is " + ef.pType);
    
// A NONE field reads as an integer only when its class is an enum; struct and union fields are
// rejected.
case EntityFieldType.NONE:
    /* Type FT enum */
    if ( ef.ec.dType != EntityClassType.ENUM )
        throw new TorsaRiaException(Error.invalidFieldType, "not an enum type " + fn(field));

    return ef.getFieldLong(data, start, false);

case EntityFieldType.UINT:
case EntityFieldType.USHORT:
case EntityFieldType.ULONG:
case EntityFieldType.BYTE:
case EntityFieldType.UCHAR:
case EntityFieldType.DATE:
case EntityFieldType.TIME:
case EntityFieldType.TDATE:
case EntityFieldType.LTIME:
case EntityFieldType.LDATE:
case EntityFieldType.BOOLEAN:
case EntityFieldType.MTIME:
case EntityFieldType.DTIME:
    return ef.getFieldLong(data, start, true);  /* unsigned */

case EntityFieldType.INT:
case EntityFieldType.SHORT:
case EntityFieldType.LONG:
case EntityFieldType.CHAR:
	return ef.getFieldLong(data, start, false);  /* sign-extended */

// Floating fields are rejected rather than truncated.
case EntityFieldType.FLOAT:
case EntityFieldType.DOUBLE:
	throw new TorsaRiaException(Error.invalidFieldType, "not an integral type " + fn(field));

case EntityFieldType.POINTER:
	return ef.getFieldLong(data, start, false);  /* sign-extended */

// With an index, one character of the string is read as its unsigned code. Without one, the whole
// text is parsed as a decimal number, so non-numeric content makes long.Parse throw.
case EntityFieldType.STRING:
	if (index >= 0)
		return ef.getFieldLong(data, start, true);   /* unsigned */
	else
		return long.Parse(ef.getFieldString(data, start));
}
}

/// <summary> like getter.
/// </summary>
/// <seealso cref="getFieldLong(EntityField, int)"/>
virtual public void setFieldLong(EntityField field, int index, long value) { setFieldLong(field, null, index, value); } // aFieldLong


/// <summary> hommogenous setter.
/// </summary>
/// <seealso cref="getFieldLong(EntityField)"/>
virtual public void setFieldLong(EntityField field, long value) { setFieldLong(field, null, -1, value); } // default index


/// <summary>compute ref if not given and find index if not given</summary>
/// <param name="fieldName">to compute ref
/// </param>
/// <param name="index">to find field's index
/// </param>
/// <param name="value">setter value for fieldName[index]/fieldName.fname/index of fieldName.index
/// </param>
virtual public void setFieldLong(string fieldName, int index, long value) { setFieldLong(null, fieldName, index, value); } // default index


/// <summary>compute ref if not given and find index if not given</summary>
/// <param name="fieldName">to compute ref
/// </param>
/// <param name="value">setter value for fieldName.fname
/// </param>
virtual public void setFieldLong(string fieldName, long value) { setFieldLong(null, fieldName, -1, value); } // default index


/// <summary>
/// This mirrors getFieldLong: the same types are accepted and the same signedness is used when
/// storing.
/// </summary>
private void setFieldLong(EntityField ef, string field, int index, long value) {
uint start = getFieldStart(field, index, ref ef);
   
switch( ef.pType ){
default: throw new InternalError("pType is " + ef.pType);
    
case EntityFieldType.NONE:
    /* Type FT enum */
    if ( ef.ec.dType != EntityClassType.ENUM )
        throw new TorsaRiaException(Error.invalidFieldType, "not an enum type " + fn(field));

    ef.setFieldLong(data, start, value, false);
    break;
        
case EntityFieldType.UINT:
case EntityFieldType.USHORT:
case EntityFieldType.ULONG:
case EntityFieldType.BYTE:
case EntityFieldType.UCHAR:
case EntityFieldType.DATE:
case EntityFieldType.TIME:
case EntityFieldType.TDATE:
case EntityFieldType.LTIME:
case EntityFieldType.LDATE:
case EntityFieldType.BOOLEAN:
case EntityFieldType.MTIME:
case EntityFieldType.DTIME:
    ef.setFieldLong(data, start, value, true);
    break;

case EntityFieldType.INT:
case EntityFieldType.SHORT:
case EntityFieldType.LONG:
case EntityFieldType.CHAR:
	ef.setFieldLong(data, start, value, false);
	break;

case EntityFieldType.FLOAT:
case EntityFieldType.DOUBLE:
	throw new TorsaRiaException(Error.invalidFieldType, "not an integral type " + fn(field));

case EntityFieldType.POINTER:
	ef.setFieldLong(data, start, value, false);
	break;

// With an index, value is stored as one character code. Without one, its decimal text is written,
// so -42 is stored as "-42".
case EntityFieldType.STRING:
	if (index >= 0)
		ef.setFieldLong(data, start, value, true);
	else
		ef.setFieldString(data, start, value + "");
	break;
}
}

/// <summary> Like the getter for long type for field referenced anyhow
/// </summary>
/// <param name="field">field reference
/// </param>
/// <param name="index">if has, in the given order, it found the field index, the element number in matrix, the member of cumulated field
/// </param>
/// <returns>getter value for field fieldName[index] or fieldName.fname or index if fieldName.index
/// </returns>
virtual public double getFieldDouble(EntityField field, int index) { return getFieldDouble(field, null, index); }

virtual public double getFieldDouble(EntityField field) {return getFieldDouble(field, null, -1); }

virtual public double getFieldDouble(string fieldName, int index) { return getFieldDouble(null, fieldName, index); }

virtual public double getFieldDouble(string fieldName) {return getFieldDouble(null, fieldName, -1); }

/// <summary>
/// Only FLOAT and DOUBLE are read directly. A string field without an index is parsed as text.
/// </summary>
private double getFieldDouble(EntityField ef, string field, int index) {
uint start = getFieldStart(field, index, ref ef);
   
switch( ef.pType ){
default: throw new InternalError("pType is " + ef.pType);
    
case EntityFieldType.INT:
case EntityFieldType.UINT:
case EntityFieldType.SHORT:
case EntityFieldType.USHORT:
case EntityFieldType.LONG:
case EntityFieldType.ULONG:
case EntityFieldType.BYTE:
case EntityFieldType.CHAR:
case EntityFieldType.UCHAR:
case EntityFieldType.DATE:
case EntityFieldType.TIME:
case EntityFieldType.TDATE:
case EntityFieldType.LTIME:
case EntityFieldType.LDATE:
case EntityFieldType.BOOLEAN:
case EntityFieldType.MTIME:
case EntityFieldType.DTIME:
	throw new TorsaRiaException(Error.invalidFieldType, "not a floating type " + fn(field));

case EntityFieldType.FLOAT:
case EntityFieldType.DOUBLE:
	return ef.getFieldDouble(data, start);

case EntityFieldType.POINTER:
	throw new TorsaRiaException(Error.invalidFieldType, "not a floating type " + fn(field));

case EntityFieldType.STRING:
	if (index >= 0) // a single character of a string field is not a floating value
		throw new TorsaRiaException(Error.invalidFieldType, "not a floating type " + forIndex(index, field));

	// double.Parse uses the current culture, so the decimal separator expected depends on it.
	return double.Parse(ef.getFieldString(data, start));
}
}
/// <summary> @see getFieldDouble(EntityField field, int index)
/// </summary>
virtual public void setFieldDouble(EntityField field, int index, double value) { setFieldDouble(field, null, index, value); } // aFieldLong


/// <summary> @see getFieldDouble(EntityField field)
/// </summary>
virtual public void setFieldDouble(EntityField field, double value) { setFieldDouble(field, null, -1, value); } // default index


/// <summary> @see getFieldDouble(string fieldName, int index)
/// </summary>
virtual public void setFieldDouble(string fieldName, int index, double value) { setFieldDouble(null, fieldName, index, value); } // default index


/// <summary> @see getFieldDouble(string fieldName)
/// </summary>
virtual public void setFieldDouble(string fieldName, double value) { setFieldDouble(null, fieldName, -1, value); } // default index


/// <summary>
/// Integral and enum fields are rejected rather than rounded.
/// </summary>
private void setFieldDouble(EntityField ef, string field, int index, double value) {
uint start = getFieldStart(field, index, ref ef);
   
switch( ef.pType ){
default: throw new InternalError("pType is " + ef.pType);

case EntityFieldType.NONE:
case EntityFieldType.INT:
case EntityFieldType.UINT:
case EntityFieldType.SHORT:
case EntityFieldType.USHORT:
case EntityFieldType.LONG:
case EntityFieldType.ULONG:
case EntityFieldType.BYTE:
case EntityFieldType.CHAR:
case EntityFieldType.UCHAR:
case EntityFieldType.DATE:
case EntityFieldType.TIME:
case EntityFieldType.TDATE:
case EntityFieldType.LTIME:
case EntityFieldType.LDATE:
case EntityFieldType.BOOLEAN:
case EntityFieldType.MTIME:
case EntityFieldType.DTIME:
	throw new TorsaRiaException(Error.invalidFieldType, "not an floating type " + fn(field));

case EntityFieldType.FLOAT:
case EntityFieldType.DOUBLE:
	ef.setFieldDouble(data, start, value);
	break;

case EntityFieldType.STRING:
	if (index >= 0)
		throw new TorsaRiaException(Error.invalidArgument, "value " + value + " " + forIndex(index, field));

	// The text is formatted with the current culture, the same one getFieldDouble parses with.
	ef.setFieldString(data, start, value + "");
	break;
}
} // aField(Field, double)

virtual public string getFieldString(EntityField field, int index) { return getFieldString(field, null, index); }

virtual public string getFieldString(EntityField field) { return getFieldString(field, null, -1); }

virtual public string getFieldString(string fieldName, int index) { return getFieldString(null, fieldName, index); }

virtual public string getFieldString(string fieldName) { return getFieldString(null, fieldName, -1); }

/// <summary> string value of a field; an enum field gives the name of its value.
/// </summary>
/// <returns> getter value for field fieldName[index] or fieldName.fname or index if fieldName.index
/// </returns>
private string getFieldString(EntityField ef, string field, int index) {

uint start = getFieldStart(field, index, ref ef);
   
switch( ef.pType ){
default: throw new InternalError("pType is " + ef.pType);

// An enum stores the index of its value in the enum class's efVect, and the name is looked up from
// that index.
case EntityFieldType.NONE:
    {
    /* Type FT enum, getFieldString write enum FT value */
    if ( ef.ec.dType != EntityClassType.ENUM )
        throw new TorsaRiaException(Error.invalidFieldType, "not an enum type " + fn(field));

    long enumIndex = ef.getFieldLong(data, start, true);

    // not in range
    if (enumIndex < 0 || enumIndex >= ef.ec.efVect.Length){
        // A stored number with no matching enum value is returned as decimal text instead of
        // throwing. For example, 5 in a 3-value enum gives "5".
        return enumIndex + "";
        }

    return ef.ec.efVect[enumIndex].fieldName;
}

case EntityFieldType.UINT:
case EntityFieldType.USHORT:
case EntityFieldType.ULONG:
case EntityFieldType.BYTE:
case EntityFieldType.UCHAR:
case EntityFieldType.DATE:
case EntityFieldType.TIME:
case EntityFieldType.TDATE:
case EntityFieldType.LTIME:
case EntityFieldType.LDATE:
case EntityFieldType.BOOLEAN:
case EntityFieldType.MTIME:
case EntityFieldType.DTIME:
	return "" + ef.getFieldLong(data, start, true);  /* unsigned */

case EntityFieldType.INT:
case EntityFieldType.SHORT:
case EntityFieldType.LONG:
case EntityFieldType.CHAR:
	return "" + ef.getFieldLong(data, start, false);  /* sign-extended */

case EntityFieldType.FLOAT:
case EntityFieldType.DOUBLE:
	return "" + ef.getFieldDouble(data, start);

case EntityFieldType.STRING:
	// Without an index, the whole string field is returned as text.
	if (index >= 0) {
		/* class type string, individual characters are displayed as int */
		return "" + ef.getFieldLong(data, start, true);
			/* zero-extended (unsigned) */
		}

	return ef.getFieldString(data, start);
	}
} // getField(Field)

virtual public void setFieldString(EntityField field, int index, string value) { setFieldString(field, null, index, value); } // aFieldString

virtual public void setFieldString(EntityField field, string value) { setFieldString(field, null, -1, value); } // aField

virtual public void setFieldString(string fieldName, int index, string value) { setFieldString(null, fieldName, index, value); } // aFieldString


virtual public void setFieldString(string fieldName, string value) { setFieldString(null, fieldName, -1, value); } // aField


/// <summary>
/// A null value is treated as empty text. That clears a string field, but long.Parse and
/// double.Parse reject it for numeric fields.
/// </summary>
private void setFieldString(EntityField ef, string field, int index, string value) {
if (value == null)
	value = "";

uint start = getFieldStart(field, index, ref ef);
   
switch( ef.pType ){
default: throw new InternalError("pType is " + ef.pType);

case EntityFieldType.NONE:
    /* Type FT enum */
    if ( ef.ec.dType != EntityClassType.ENUM )
        throw new TorsaRiaException(Error.invalidFieldType, "not an enum type " + fn(field));

    // The value is first looked up as an enum value name, then as a decimal index. For example,
    // "2" picks the third value unless some value is named "2". A parse failure is swallowed so
    // the error below reports it.
    EntityField enumField = (EntityField) ef.ec.efHash[value];
    if (enumField == null)
        {
        try {
            long num = long.Parse(value);
            if (num >= 0 && num < ef.ec.efVect.Length)
                enumField = ef.ec.efVect[num];
            }
        catch (Exception) { }
        }
    if (enumField == null)
        throw new TorsaRiaException(Error.invalidArgument, "no enum value " + value
            + " for enum " + ef.ec.name + " " + fn(field));

    // The value's index is stored, not its name.
    ef.setFieldLong(data, start, enumField.fieldIndex, true);
    break;
        
case EntityFieldType.UINT:
case EntityFieldType.USHORT:
case EntityFieldType.ULONG:
case EntityFieldType.BYTE:
case EntityFieldType.UCHAR:
case EntityFieldType.DATE:
case EntityFieldType.TIME:
case EntityFieldType.TDATE:
case EntityFieldType.LTIME:
case EntityFieldType.LDATE:
case EntityFieldType.BOOLEAN:
case EntityFieldType.MTIME:
case EntityFieldType.DTIME:
    // long.Parse uses the current culture and throws on text that is not numeric or does not fit
    // in a long.
    ef.setFieldLong(data, start, long.Parse(value), true);
    break;

case EntityFieldType.INT:
case EntityFieldType.SHORT:
case EntityFieldType.LONG:
case EntityFieldType.CHAR:
	ef.setFieldLong(data, start, long.Parse(value), false);
	break;

case EntityFieldType.FLOAT:
case EntityFieldType.DOUBLE:
	ef.setFieldDouble(data, start, double.Parse(value));
	break;

case EntityFieldType.STRING:
	if (index >= 0) {

		/* check for length == 1:
		 * non-single-byte characters assigned to char cause problems.
		 * We throw an exception.
		 */

		byte[] valueb = Lib.lib.enc.GetBytes(value);
		if (valueb.Length != 1)
			throw new TorsaRiaException(Error.invalidArgument, "Length " + valueb.Length + " of value is not 1 " + forIndex(index, field));

		// Only a character that encodes to exactly one byte in Lib.lib.enc reaches this line; its
		// byte is stored as the element.
		ef.setFieldLong(data, start, valueb[0], true);
		} else
		ef.setFieldString(data, start, value);
	break;
}
}

/// <summary> copies the data of an entity into a struct or union field
/// </summary>
virtual public void setFieldEntity(EntityField field, int index, Entity value) { setFieldEntity(field, null, index, value); }


/// <summary> copies the data of an entity into a struct or union field
/// </summary>
virtual public void setFieldEntity(EntityField field, Entity value) { setFieldEntity(field, null, -1, value); }


/// <summary> copies the data of an entity into a struct or union field
/// </summary>
virtual public void setFieldEntity(string fieldName, int index, Entity value) { setFieldEntity(null, fieldName, index, value); }


/// <summary> copies the data of an entity into a struct or union field
/// </summary>
virtual public void setFieldEntity(string fieldName, Entity value) { setFieldEntity(null, fieldName, -1, value); }


/// <summary> copies the data of an entity into a struct or union field
/// </summary>
private void setFieldEntity(EntityField ef, string field, int index, Entity value) {
// Only struct or union fields can take an entity. The value must use the very same EntityClass
// object (a reference comparison), not just a class with the same layout.
uint start = getFieldStart(field, index, ref ef);
   
if (ef.pType != EntityFieldType.NONE || (ef.ec.dType != EntityClassType.STRUCT && ef.ec.dType != EntityClassType.UNION))
    throw new TorsaRiaException(Error.invalidFieldType, "not an entity type " + fn(field));

if (value.ec != ef.ec)
    throw new TorsaRiaException(Error.invalidArgument, "value class " + value.ec.name
        + " different from class " + ef.ec.name + " " + fn(field));

// lenSingle bytes are copied from the value's own window, so a shared or non-shared value works
// the same. The bytes are copied, not shared.
Array.Copy(value.data, value.dataStart, data, start, ef.lenSingle);
}



/// <summary> Extract
/// </summary>
/// <param name="field">TorsaRia field reference
/// </param>
/// <param name="index">
/// </param>
/// <param name="shared">should the Entity shared the byte[] buffer?
/// </param>
/// <returns>a new Entity (.NET) class obtain from the data buffer of a given field of a given entity class
/// </returns>
virtual public Entity getFieldEntity(EntityField field, int index, bool shared) { return getFieldEntity(field, null, index, shared); } // aFieldEntity


/// <summary> <seealso cref="getFieldEntity(EntityField, int, bool)"/>
/// </summary>
/// <param name="field">
/// </param>
/// <param name="index">
/// </param>
/// <returns>
/// </returns>
virtual public Entity getFieldEntity(EntityField field, int index) { return getFieldEntity(field, null, index, true); }

/// <summary> <seealso cref="getFieldEntity(EntityField, int, bool)"/>
/// </summary>
virtual public Entity getFieldEntity(EntityField field, bool shared) { return getFieldEntity(field, null, -1, shared); }

/// <summary> <seealso cref="getFieldEntity(EntityField, int, bool)"/>
/// </summary>
virtual public Entity getFieldEntity(EntityField field) { return getFieldEntity(field, null, -1, true); }

/// <summary> Extract
/// </summary>
/// <param name="fieldName">TorsaRia field name
/// </param>
/// <param name="index">
/// </param>
/// <param name="shared">should the Entity shared the byte[] buffer?
/// </param>
/// <returns>a new Entity (.NET) class obtain from the data buffer of a given field of a given entity class
/// </returns>
virtual public Entity getFieldEntity(string fieldName, int index, bool shared) { return getFieldEntity(null, fieldName, index, shared); } // aFieldEntity


/// <summary> <seealso cref="getFieldEntity(string, int, bool)"/>
/// </summary>
virtual public Entity getFieldEntity(string fieldName, int index) { return getFieldEntity(null, fieldName, index, true); }

/// <summary> <seealso cref="getFieldEntity(string, int, bool)"/>
/// </summary>
virtual public Entity getFieldEntity(string fieldName, bool shared) { return getFieldEntity(null, fieldName, -1, shared); }

/// <summary> <seealso cref="getFieldEntity(string, int, bool)"/>
/// </summary>
virtual public Entity getFieldEntity(string fieldName) { return getFieldEntity(null, fieldName, -1, true); }


/// <summary> Extract
/// </summary>
/// <param name="ef">TorsaRia field reference
/// </param>
/// <param name="field">TorsaRia field name
/// </param>
/// <param name="index">
/// </param>
/// <param name="shared">should the Entity shared the byte[] buffer?
/// </param>
/// <returns>a new Entity (.NET) class obtain from the data buffer of a given field of a given entity class
/// </returns>
private Entity getFieldEntity(EntityField ef, string field, int index, bool shared) {
// The overloads without a shared argument return a shared view, so writes through the returned
// entity change this entity's field.
uint start = getFieldStart(field, index, ref ef);
   
if (ef.pType != EntityFieldType.NONE || (ef.ec.dType != EntityClassType.STRUCT && ef.ec.dType != EntityClassType.UNION))
    throw new TorsaRiaException(Error.invalidFieldType, "not an entity type " + fn(field));

// With shared false, the constructor copies the field's bytes. In both cases its size check
// requires the field to fit in this buffer.
return new Entity(ef.ec, data, start, shared);
}

/// <summary> clear sk 
/// </summary>
virtual public void clear() { Array.Clear(data, (int)dataStart, (int)ec.size); }


/// <summary>
/// </summary>
/// <returns>hashCode of the buffer data with the classname
/// </returns>
public override string ToString() {return "entity " + (data == null ? 0 : data.GetHashCode()) + " of "+ ec; }


/// <summary>
/// offset is the starting indent level of the dump.
/// </summary>
virtual public string ToString(bool withHeader, uint offset) {
    return new EntityDump(this, withHeader, offset).ToString();
}

/// <summary> Computes the start of a field.
/// </summary>
/// <param name="field">null or empty, if ref not null, fieldName = ref.fname else unknown search
/// </param>
/// <param name="index">element number of the field, start from 0
/// </param>
/// <param name="ef">field reference (or simplified field reference from a simpler name)
/// </param>
/// <returns> start byte index and possibly the field reference ref.
/// </returns>
/// <throws>TorsaRiaException noSuchField or invalidArgument </throws>
//*@post no dynamic object allocated
//*@post start + bufferSize < data.length
private uint getFieldStart(string field, int index, ref EntityField ef) {
// Without a reference, the field is found by name, and null means the "" entry. With a reference,
// it must belong to this very class, because its offset is only meaningful in this class's layout.
if (ef == null)
	{ // so the entity class reference field is given by its name field
	if (field == null) field = "";
	ef = (EntityField) ec.efHash[field];
	if (ef == null)
		throw new TorsaRiaException(Error.noSuchField, fn(field));
	}
else
	{
	field = ef.fieldName;
	if (ef.ecParent != ec)
		throw new TorsaRiaException(Error.noSuchField, fn(field));
	}

// Offsets are relative to dataStart, so shared views address their own window. The check below
// allows index -1 only for single-element fields or for a whole string, and indexes 0 to
// numElems-1 only for multi-element fields. For example, numElems 4 allows 0 to 3, and numElems 1
// allows only -1.
uint fieldStart = dataStart + ef.offs;

/* Array type fields has repeated types in EntityField[dimension] with only written a single EntityField
 * where numElems > 1. */
if (index < -1 || index >= (int)ef.numElems
	|| !((ef.numElems > 1 && (index >= 0 || ef.pType == EntityFieldType.STRING))
	|| (ef.numElems == 1 && index == -1)))
	throw new TorsaRiaException(Error.invalidArgument, forIndex(index, field));

// The index is non-negative here. For example, offs 16, lenSingle 4 and index 2 with dataStart 0
// give 24.
if (index > 0)
	fieldStart += (uint)index * ef.lenSingle;

return fieldStart;
}

private string fn (string field) { return "field " + field + " of " + ec.name; }

private string forIndex (int index, string field) { return "for index " + index + " of " + fn(field); }

}

}
