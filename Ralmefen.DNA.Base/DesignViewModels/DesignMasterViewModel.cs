/*
 * Supplies fixed sample accounts for design-time views. The constructor builds four sample
 * accounts and then three settings entries that carry only a label and an icon name. It then
 * points the default slot and the two switch slots at the first three entries. The static
 * GetDummyAccountItems returns a new list on each call, so a caller can append to it without
 * changing any other caller's list.
 */
using System;
using System.Collections.Generic;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common.Models;
namespace Ralmefen.DNA.Base.DesignViewModels
{
    public class DesignMasterViewModel
    {
        public AccountItem DefaultAccount { get; set; }
        public AccountItem FirstSwitchAccount { get; set; }
        public AccountItem SecondSwitchAccount { get; set; }
        public List<AccountItem> AccountList { get; set; }
    

        public DesignMasterViewModel()
        {
            // Gets a fresh list from GetDummyAccountItems, so the AddRange below changes only this
            // instance's list.
            AccountList = GetDummyAccountItems();
            // The settings entries go after the accounts at indices 4 to 6, so the three slots
            // below still point at sample accounts.
            AccountList.AddRange(new List<AccountItem>()
            {
                new AccountItem() { SettingsName = "Edit account settings"  ,ImageUrl = "ic_edit_black"},
                new AccountItem() { SettingsName = "Register new account"  ,ImageUrl = "ic_add_black"},
                new AccountItem() { SettingsName = "About Ralmefen Authenticator"  ,ImageUrl = "ic_about_black"},
            });
               
            // These reads need the sample list to hold at least three entries; with fewer, List
            // indexing throws ArgumentOutOfRangeException.
            DefaultAccount = AccountList[0];
            FirstSwitchAccount = AccountList[1];
            SecondSwitchAccount = AccountList[2];
        }

        public static List<AccountItem> GetDummyAccountItems()
        {
            return new List<AccountItem>()
            {
                
                new AccountItem()
                {
                    
                    AccountId = new Guid("db1d76a7-4fb4-4436-a6ef-024fa92f74a4"),
                    AccountName = "Google Login",
                    LoginId = "sample.user@mail.example",
                    IsSupportOTP = true,
                    CreatedTime = DateTime.Now.Ticks,
                    LastUpdatedTime = DateTime.Now.Ticks                  
                },
                new AccountItem()
                {
                    AccountId = new Guid("4a37fe2d-ae6a-4627-8372-539866c1489a"),
                    AccountName = "Microsoft Login",
                    LoginId = "sample.user@web.example",
                    IsSupportOTP = false,
                    CreatedTime = DateTime.Now.Ticks,
                    LastUpdatedTime = DateTime.Now.Ticks,
                    ImageUrl = "https://i0.wp.com/www.winhelponline.com/blog/wp-content/uploads/2017/12/user.png"

                },
                new AccountItem()
                {
                    AccountId = new Guid("a91a4a22-375f-489b-ba17-d84e7be26304"),
                    AccountName = "Amazon Login",
                    LoginId = "sample.user@web.example",
                    IsSupportOTP = true,
                    CreatedTime = DateTime.Now.Ticks,
                    LastUpdatedTime = DateTime.Now.Ticks
                },
                new AccountItem()
                {
                    AccountId = new Guid("cf7cc003-ba6e-489a-bb52-aa6fac5401f9"),
                    AccountName = "Ralmefen Login",
                    LoginId = "sample.user@mail.example",
                    IsSupportOTP = true,
                    CreatedTime = DateTime.Now.Ticks,
                    LastUpdatedTime = DateTime.Now.Ticks
                }
            };
        }
    }
}
