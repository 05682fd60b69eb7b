using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace valdario {

/// <summary> an immuable class that describes TorsaRia dataclass
/// </summary>
public sealed class EntityClass  {

/** key by id for identification of entity class */
private static readonly Hashtable eciHash = new Hashtable();

/** key by name for identification of entity class */
private static readonly Hashtable ecnHash = new Hashtable();

/** synchro */
private static readonly Object SyncEntityClass = new Object();



/// <summary>
/// unique TorsaRia identification to SOLRIVIK
/// </summary>
internal readonly uint id;

/// <summary> name of EntityClass
/// </summary>
internal readonly string name;

/// <summary> Record size (of the struct in scc) computed, should be consistent with getBytes()
/// </summary>
/// <seealso cref="size"/>
internal readonly uint size;

/// <summary>Type of this Entity</summary>
internal readonly EntityClassType dType;

/// <summary> The vector of EntityFields associated with this EntityClass
/// </summary>
internal readonly EntityField[] efVect;

/// <summary> The hashtable of EntityFields associated with this EntityClass
/// </summary>
internal readonly Hashtable efHash;

/// <summary> Base constructor of this class from the TorsaRia skeleton data.
/// </summary>
/// <param name="obj">as passed from FTGetModuleSkel / FTGetGDIPSkel
/// </param>
/// <throws>TorsaRiaException multipleDefinedField
///          if a field name appears twice </throws>
private EntityClass(FT.SKObjRec obj) { // QCP_abortOFF
// The class registers itself in the static caches. mapFill runs first, so a duplicate field throws
// before anything is cached.
try {
this.name = obj.objName;
this.id = (uint) obj.typeID;
this.size = obj.objSize;
this.dType = obj.type;
   
// Filled by mapFill in the order the fields are given, so a field's position matches its index.
this.efVect = new EntityField[obj.numFields];

this.efHash = new Hashtable();

mapFill(obj);

// Id 0 and the empty name are never cached because lookups treat them as "not given".
if (id != 0)
	eciHash[id] = this;

if (name != "")
	ecnHash[name] = this;
} finally { } // QCP_abortON
} 

/// <summary>numeric reference for the class, the TorsaRia typeid.
/// </summary>
/// <returns>an integer identifier referring to TorsaRia dataclass number
/// </returns>
public uint classId { get { return id; } }


/// <summary>
/// Torsaria's dataclass name reference
/// </summary>
/// <returns>name
/// </returns>
public string className { get { return name; } }

/// <summary>data Size of this dataclass.
/// </summary>
/// <returns>Size in byte
/// </returns>
public uint dataSize { get { return size; } }

public EntityClassType type { get { return dType; } }

/// <summary> Getter on EntityFields within an EntityClass.
/// This returns a table sorted in the same order (index) as entityClass fields's order given by TorsaRia.
/// </summary>
/// <returns>list of EntityFields associated with this EntityClass
/// </returns>
public EntityField[] entityFields { get {
/* native arrays cannot be of type readonly, so copy them and return instead */

EntityField[] c = new EntityField[efVect.Length];
// Callers get a copy of the array, so they cannot replace entries; the EntityField objects
// themselves are the same instances.
Array.Copy(efVect, c, efVect.Length);
return c;
} }

/// <summary>description of the class with its name and id
/// </summary>
public override string ToString() { return desc(name, id); }

/// <summary>field seek
/// </summary>
/// <param name="field">null for default field in c structure, otherwise Class member
/// </param>
public EntityField getEntityField(string field) {
// null looks up the "" entry, the same key getFieldStart uses.
return (EntityField)efHash[field == null ? "" : field];
}

/// <summary>Get EntityClass object given the Class id and/or name (<em>This get is key based</em>)
/// </summary>
/// <param name="classId">a Classid in agreement with the data structure defined in gdip (if classes had SubClasses)
/// </param>
/// <param name="className">name of class, may be null or "".
/// </param>
/// <returns>the associated EntityClass, or null if not found or inconsistent
/// </returns>
public static EntityClass getEntityClass(uint classId, string className) // QCP_abortOFF
{ if (className == null)
		className = "";

	EntityClass ec;

// At least one of id and name must be given.
if (className == "" && classId == 0)
	return null;

lock(SyncEntityClass) {
// The id cache is checked first. A name mismatch there returns null instead of falling back to the
// name cache. For example, id 7 cached as "a" and asked for as (7, "b") gives null.
if (classId != 0)
	{
	ec = (EntityClass)eciHash[classId];
	if (ec != null)
		return (className == "" || ec.name == className) ? ec : null;
	}

if (className != "")
	{
	ec = (EntityClass)ecnHash[className];
	if (ec != null)
		return (classId == 0 || ec.id == classId) ? ec : null;
	}

// not in self memory cache, let's get TorsaRia data


IntPtr SKModuleRoot;
    // The module skeleton is searched first. The GDIP skeleton is searched only on a miss, and a
    // match there is logged as a warning.
    SKModuleRoot = FT.GetModuleSkel();

   if(SKModuleRoot == IntPtr.Zero )
        return null;
     

  IntPtr p = FT.FindObj(SKModuleRoot, className == "" ? null : className, (int)classId);

    if(p == IntPtr.Zero)
        {

SKModuleRoot = FT.GetGIDPSkel();

   if(SKModuleRoot == IntPtr.Zero )
        return null;
     

  p = FT.FindObj(SKModuleRoot, className == "" ? null : className, (int)classId);

    if(p == IntPtr.Zero)
        return null;

        Lib.lib.dnetTrace(TraceLevel.warning, "EntityClass " + desc(className, classId)+ " found only in FTGetGDIPSkel");
    }
    
      FT.SKObjRec obj = new FT.SKObjRec();
      // This overload fills an existing object, so SKObjRec has to be a class with a defined
      // layout.
      Marshal.PtrToStructure(p,obj);         								// native structure to .NET structure mapping, byte ordering (endian) sensitive.

        	// A match whose id or name differs from the request, or whose kind is not struct,
        	// union or enum, is refused.
        	if(obj == null || (classId != 0 && obj.typeID != (int)classId) || ( className != "" && (obj.objName == null || obj.objName != className)|| (obj.type!=EntityClassType.STRUCT && obj.type!=EntityClassType.UNION && obj.type!=EntityClassType.ENUM)))
        return null;

		// Created inside the lock, so two threads cannot register two instances of the same class.
		return new EntityClass(obj);
	}
}

/// <summary> Get EntityClass object given its class name
/// </summary>
/// <param name="className">Class name as known by the data structure.
/// </param>
/// <returns>the associated EntityClass, if known
/// </returns>
public static EntityClass getEntityClass(string className) { return getEntityClass(0, className); }

/// <summary> Get EntityClass object given its typeid
/// </summary>
/// <param name="classId">dataClass id referenced in the subtypes mapping in the data structure.
/// </param>
/// <returns>the associated EntityClass, if known
/// </returns>
public static EntityClass getEntityClass(uint classId) { return getEntityClass(classId, null); }

/// <summary> Get EntityClass object given the Class id and/or name
/// </summary>
/// <param name="classId">a Classid in agreement with the data structure defined in gdip (if classes had SubClasses)
/// </param>
/// <param name="className">name of class, may be null or "".
/// </param>
/// <returns>EntityClass; a TorsaRiaException is thrown if class not resolved
/// </returns>
internal static EntityClass getEntityClassChecked(uint classId, string className) {
if (className == null)
	className = "";

EntityClass ec = getEntityClass(classId, className);
if (ec == null)
	throw new TorsaRiaException(Error.noSuchEntityClass, desc(className, classId));

return ec;
}

/// <summary> Resolve EntityClass for constructors. Get EntityClass object given the Class id
/// </summary>
/// <param name="classId">a Classid in agreement with the data structure defined in gdip (if classes had SubClasses)
/// </param>
/// <param name="constructor">caller constructor name.
/// </param>
/// <returns>the associated EntityClass, if known
/// </returns>
internal static EntityClass getEntityClassForConstructor(uint classId, string constructor) {
// Unlike getEntityClassChecked, this returns null after logging a warning instead of throwing.
EntityClass ec = getEntityClass(classId, "");
if (ec == null) {
    Lib.lib.dnetTrace(TraceLevel.warning, constructor + " is not able to made an Entity for the unknow EntityClass "
                            + desc("", classId));
    }
return ec;
}

/// <summary> map the fields of a given Class
/// </summary>
/// <param name="obj">dataclass information native object given to the constructor
/// </param>
private void mapFill(FT.SKObjRec obj){
FT.SKFieldRec[] fieldVect = new FT.SKFieldRec[obj.numFields];

 IntPtr p = obj.field;

for (uint i = 0; i < obj.numFields; i++) {
    /* For each field of an object */

	fieldVect[i] = new FT.SKFieldRec();
            Marshal.PtrToStructure(p, fieldVect[i]);

    // The native field records are read consecutively, one managed SKFieldRec size apart, so that
    // size must match the native record.
    p = new IntPtr(p.ToInt64() + Marshal.SizeOf(fieldVect[i]));

    efVect[i] = new EntityField(fieldVect[i], i, this);

    // Field names are the efHash key, so a repeated name is an error rather than an overwrite.
    if (efHash[efVect[i].fieldName] != null)
        throw new TorsaRiaException(Error.multipleDefinedField, efVect[i].fieldName + " in " + this);

    efHash[efVect[i].fieldName] = efVect[i];
    }
}

/// <summary> concatenation of different string represeting the class
/// </summary>
/// <param name="className">
/// </param>
/// <param name="classId">
/// </param>
/// <returns> string
/// </returns>
private static string desc (string className, uint classId)
 { return "class " + (className == null || className == "" ? "<empty>" : className) + "(" + classId + ")"; }
}
}
