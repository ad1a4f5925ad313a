using System;


namespace Korzh.EasyQuery.WpfControls
{
    /// <summary>
    /// exports added item about to be added to query panel
    /// </summary>
    public class ItemAddingEventArgs : EventArgs
    {

        /// <summary>
        /// default constructor
        /// </summary>
        /// <param name="item"> added entity 
        /// omly field and folder allowed at the moment </param>
        public ItemAddingEventArgs(CheckedEntity item)
        {
            // Accept starts true, so the item is added unless a handler sets it to false.
            this.Item = item;
            this.Accept = true;
        }


        /// <summary>
        /// newly added entity 
        /// </summary>
        public CheckedEntity Item { get; private set; }

        /// <summary>
        /// accept new item 
        /// </summary>
        public bool Accept { get; set; }
    }
}
