/*
 * Transaction is a Balance that also records an AffectingActor, and the base constructor fills in
 * amount, date and description first. The two comparers order transactions by BalanceDate alone,
 * ascending or descending, like the Balance comparers but typed for Transaction lists.
 */
using System;
using System.Collections.Generic;

namespace Continuum.Classes
{
    public class Transaction : Balance
    {
        public Actor AffectingActor;

        public Transaction()
        { }

        public Transaction(decimal Amount, DateTime BalanceDate, string Description, Actor AffectingActor)
            : base(Amount, BalanceDate, Description)
        {
            this.AffectingActor = AffectingActor;
        }
    }
    class TransactionComparer : IComparer<Transaction>
    {
        public int Compare(Transaction balance1, Transaction balance2)
        {
            return balance1.BalanceDate.CompareTo(balance2.BalanceDate);
        }
    }

    class TransactionDescendingComparer : IComparer<Transaction>
    {
        public int Compare(Transaction balance1, Transaction balance2)
        {
            return balance2.BalanceDate.CompareTo(balance1.BalanceDate);
        }
    }
}
