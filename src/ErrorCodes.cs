/*
 * Defines result codes where OK is zero and every failure is negative, so a result below zero
 * always signals an error.
 */
namespace valdario
{
    public enum Error
    {
        OK=0, doubleInit=-1, internalError=-2, init=-3, close=-4, invalidIPAddress=-5, invalidIPPort=-6, noServer=-7,
	    transport=-8, invalidUserType=-9, invalidUserName=-10, invalidPassword=-11, invalidRevision=-12, invalidCID=-13,
	    alreadyLog=-14, invalidConvId=-15, generic=-16, invalidSubscribeType=-17, invalidClassID=-18, doubleSubscription=-19, noSubscribedClass=-20,
	    invalidConfigurationKey=-21, memoryFull=-22, invalidServerStatus=-23, invalidArgument=-24,unresolvedService=-25, invalidMask=-26, exceedSession=-27, invalidProfile=-28, invalidFilter=-29,
	    /// <summary>
	    /// Entity-related errors form a second range from -101 to -107, kept apart from the general
	    /// codes that stop at -29.
	    /// </summary>
	    noSuchEntityClass=-101,noSuchField=-102,invalidEntity=-103,invalidFieldType=-104, invalidStatus=-105, multipleDefinedField=-106, typeMismatch=-107
    }
}
