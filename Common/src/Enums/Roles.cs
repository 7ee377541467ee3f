/*
 * Gives each role its own bit so that a user's roles combine into one value, with named groups
 * after the single bits for testing several at once. AllRoles covers the nine bits from 1 to 256;
 * PersonalUser, FreePersonalUser, MspTechLimited, MspTechRestricted and PersonalMachine lie
 * outside it.
 */
using System;

namespace Common.Enums
{
    [Flags]
    public enum Roles
    {
        none = 0,

        fenlelioadmin = 1,
        mspadmin = 2,
        SpTechAdmin = 4,
        SpUser = 8,
        MSPTechnician = 16,
        spadminnotactivated = 32,
        noncorporateuser = 64,
        CustomerAdmin = 128,
        CustomerUser = 256,
        PersonalUser = 512,
        FreePersonalUser = 1024,
        MspTechLimited = 2048,
        MspTechRestricted = 4096,
        PersonalMachine = 8192,

        NotValidRoles = spadminnotactivated | noncorporateuser,
        PersonalRoles = PersonalUser | FreePersonalUser, //1536
        CustomerRoles = CustomerAdmin | CustomerUser, //384
        OnPremisesRoles = SpTechAdmin | MSPTechnician | CustomerAdmin | CustomerUser, //404

        AllRoles = fenlelioadmin | mspadmin | SpTechAdmin | SpUser | MSPTechnician | spadminnotactivated | noncorporateuser
            | CustomerAdmin | CustomerUser //511
    }
}
