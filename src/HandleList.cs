using System.Collections.Generic;

namespace ComInterfaceForLorbenor
{
    /// <summary>
    /// A doubly linked list that maps port names to the handles opened for them.
    /// </summary>
    class HandleList
    {
        private int ListCountValue;
        private HandleNode Head;
        private HandleNode Current;
        private HandleNode Tail;

        // 
        // Methods of a Linked-List-Class that handles port handles
        // 
        // Initializes an empty list and the ListCountValue to zero. 
        //
        public HandleList()
        {
            ListCountValue = 0;
            Head = null;
            Tail = null;
        }

        //
        // Appends a handle node to the Linked-List. The new Node becomes Current.
        //
        public void Append(string NodeName, int NodeHandle)
        {
            HandleNode temp;

            // Names are not checked for duplicates. Lookups return the first match, starting from
            // Head.
            temp = new HandleNode(NodeName, NodeHandle);  // Create a current node
            
           
            // Set up the Next and Prev pointers of the new node
            if (IsNull())       // If the list is empty
            {                   // set up Head and Tail to point to the new node
                Head = temp;
                Tail = temp;
            }
            else
            {                   // otherwise insert the node after the tail
                Tail.next = temp;
                temp.previous = Tail;
                Tail = temp;
            }

            Current = temp;      // Make the new node the current one.
            ListCountValue++;    // Increment the ListCountValue
        }


        /// <summary>
        /// Removes only the first node whose name matches; a missing name leaves the list
        /// unchanged.
        /// </summary>
        public void Delete(string NodeName)
        {
            if (!IsNull())
            {
                Current = Head;
                while (ListCountValue > 0)
                {
                    if (IsBof())
                    {
                        // Removing the head does not clear the new head's previous link.
                        if (Head.nodeName == NodeName)      // case1 node is at start position
                        {
                            // sets up a new value for the Head of the list
                            Head = Current.next;
                            // Current points to a new node
                            Current = Head;
                            // Decrement the to the List Count Value
                            ListCountValue--;
                            // Every path either removes one node and returns, or stops at the
                            // tail; it never loops past Tail.
                            return;
                        }
                        if (IsEof())
                            return;
                        Current = Current.next;             //get to the next node
                    }
                    else if (IsEof())
                    {
                        // Removing the tail does not clear the new tail's next link.
                        if (Tail.nodeName == NodeName)      //case 2 node is at tail position
                        {
                            // sets up a new value for the Tail of the list
                            Tail = Current.previous;
                            // Current points to a new node 
                            Current = Tail;
                            // Decrement the List Count Value
                            ListCountValue--;

                        }
                        return;
                    }
                    else
                    {

                        if (Current.nodeName == NodeName)     // case 3 target node is in middle
                        {
                            // The middle node is unlinked on both sides, and Current moves back to
                            // its predecessor.
                            Current.previous.next = Current.next;
                            Current.next.previous = Current.previous;
                            Current = Current.previous;
                            ListCountValue--;
                            return;
                        }
                        Current = Current.next;             //get to the next node

                    }

                }
            }
        }


        public bool IsEof()
        {
            if (Current == Tail)
                return true;
            else
                return false;
        }
        public bool IsBof()
        {
            if (Current == Head)
                return true;
            else
                return false;
        }

        public bool IsNull()
        {
            if (ListCountValue == 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns -1 when the name is absent, the same value as INVALID_HANDLE_VALUE in myconport.
        /// </summary>
        public int GetNodeValue(string nodeName)
        {
            if (IsNull())
            {
                return -1;
            }
            else
            {
                HandleNode temp = Head;

                int i = 0;
                // The walk is bounded by the count rather than by a null link, so it stops at the
                // logical end of the list.
                while (i < ListCountValue)
                {
                    if (temp.nodeName == nodeName)
                        return temp.iHandle;
                    temp = temp.next;
                    i++;
                }
                return -1;

            }
        }
    }


    /// <summary>
    /// A single list entry holding a port name, its handle and links to its neighbours.
    /// </summary>
    class HandleNode
    {
        public HandleNode(string name, int handle)
        {
            this.nodeName = name; this.iHandle = handle;
        }
        public string nodeName;               // Port name
        public int iHandle;
        public HandleNode next;               // Next node in the list
        public HandleNode previous;
    }
}
