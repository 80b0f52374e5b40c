/*
 * Plain data classes with only get/set properties and no logic, shaped for JSON replies: an error
 * list, balance accounts, multi-currency accounts with bank details, profile entries and transfer
 * requirement fields. Nesting carries the structure: ErrorResponse holds Error items, and Balances
 * holds BalanceAccount items whose money fields are Amount. MultiCurrencyAccount holds Balance
 * items with BankDetails and a BankAddress. Entry wraps a ProfileEntry, and TransferRequirements
 * holds Field items, each with Group items and their ValuesAllowed.
 */
using System;
using System.Collections.Generic;

namespace WorkerZenvatiaProcessBrlToInternationalAccount.Models.Response.Wise
{
    public class Amount
    {
        /// <summary>
        /// decimal keeps amounts exact in base ten, without the rounding of binary floating point.
        /// </summary>
        public decimal Value { get; set; }

        public string Currency { get; set; }
    }

    public class BalanceAccount
    {
        public int Id { get; set; }

        public string Currency { get; set; }

        public Amount Amount { get; set; }

        public Amount ReservedAmount { get; set; }

        public Amount CashAmount { get; set; }

        public Amount TotalWorth { get; set; }

        public string Type { get; set; }

        public string Name { get; set; }

        public string Icon { get; set; }

        public string InvestmentState { get; set; }

        /// <summary>
        /// Non-nullable, so a time that is never set stays at DateTime.MinValue, unlike DateOfBirth
        /// in ProfileEntry, which stays null.
        /// </summary>
        public DateTime CreationTime { get; set; }

        public DateTime ModificationTime { get; set; }

        public bool Visible { get; set; }

        public bool Primary { get; set; }

        public string GroupId { get; set; }
    }

    public class Balances
    {
        /// <summary>
        /// The only lowercase property name in these classes, and like every list here it stays
        /// null until something assigns it.
        /// </summary>
        public List<BalanceAccount> balances { get; set; }
    }

    public class Error
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string Field { get; set; }
        /// <summary>
        /// Elements are typed object, so arguments of any type fit, and readers must check each
        /// element's runtime type.
        /// </summary>
        public List<object> Arguments { get; set; }
    }

    public class ErrorResponse
    {
        public List<Error> Errors { get; set; }
    }

    /// <summary>
    /// Same two fields as Amount but a separate type, so one cannot be assigned where the other is
    /// expected.
    /// </summary>
    public class MultiCurrencyAmount
    {
        public decimal Value { get; set; }

        public string Currency { get; set; }
    }

    public class BankAddress
    {
        public string AddressFirstLine { get; set; }

        public string PostCode { get; set; }

        public string City { get; set; }

        public string Country { get; set; }

        public string StateCode { get; set; }
    }

    public class BankDetails
    {
        public int Id { get; set; }

        public string Currency { get; set; }

        public string BankCode { get; set; }

        public string AccountNumber { get; set; }

        public string Swift { get; set; }

        public string Iban { get; set; }

        public string BankName { get; set; }

        public string AccountHolderName { get; set; }

        public BankAddress BankAddress { get; set; }
    }

    public class Balance
    {
        public int Id { get; set; }

        public string BalanceType { get; set; }

        public string Currency { get; set; }

        public Amount Amount { get; set; }

        public Amount ReservedAmount { get; set; }

        public BankDetails BankDetails { get; set; }
    }

    public class MultiCurrencyAccount
    {
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public int RecipientId { get; set; }

        public DateTime CreationTime { get; set; }

        public DateTime ModificationTime { get; set; }

        public bool Active { get; set; }

        public bool Eligible { get; set; }

        public List<Balance> Balances { get; set; }
    }

    public class ProfileEntry
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }

        /// <summary>
        /// Nullable, so a missing date of birth stays null rather than DateTime.MinValue;
        /// PrimaryAddress likewise stays null rather than 0.
        /// </summary>
        public DateTime? DateOfBirth { get; set; }

        public string PhoneNumber { get; set; }

        public string Avatar { get; set; }

        public string Occupation { get; set; }

        public string Occupations { get; set; }

        public int? PrimaryAddress { get; set; }

        public string FirstNameInKana { get; set; }

        public string LastNameInKana { get; set; }

        // Business fields
        public string Name { get; set; }
        /// <summary>
        /// Personal and business fields share this one class, and whichever fields are never filled
        /// stay null.
        /// </summary>
        public string RegistrationNumber { get; set; }
        public string Acn { get; set; }
        public string Abn { get; set; }
        public string Arbn { get; set; }
        public string CompanyType { get; set; }
        public string CompanyRole { get; set; }
        public string DescriptionOfBusiness { get; set; }
        public string Webpage { get; set; }
        public string BusinessCategory { get; set; }
        public string BusinessSubCategory { get; set; }
    }

    public class Entry
    {
        public int Id { get; set; }

        public string Type { get; set; }

        public ProfileEntry Details { get; set; }
    }

    public class ValueAllowed
    {
        public string Key { get; set; }
        public string Name { get; set; }
    }

    public class Group
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public bool RefreshRequirementsOnChange { get; set; }
        public bool Required { get; set; }
        public string DisplayFormat { get; set; }
        public string Example { get; set; }
        /// <summary>
        /// Nullable, so an absent length limit stays null rather than 0; MaxLength works the same
        /// way.
        /// </summary>
        public int? MinLength { get; set; }
        public int? MaxLength { get; set; }
        /// <summary>
        /// Kept as plain text; nothing in these classes compiles or applies the pattern.
        /// </summary>
        public string ValidationRegexp { get; set; }
        public string ValidationAsync { get; set; }
        public List<ValueAllowed> ValuesAllowed { get; set; }
    }

    public class Field
    {
        public string Name { get; set; }
        /// <summary>
        /// A list of Group items despite the singular name.
        /// </summary>
        public List<Group> Group { get; set; }
    }

    public class TransferRequirements
    {
        public string Type { get; set; }
        public List<Field> Fields { get; set; }
    }
}
