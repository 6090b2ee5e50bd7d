/*
 * Keeps copies of one prefab's component in two collections, a stack of idle items and a list of
 * handed-out ones. Get moves an item from the stack to the list, and Release and Clear move items
 * back. None of these change the active state of an item; SetAllActiveAndInactive applies it from
 * the two collections afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;

namespace Aoiti
{
	    
	public class goPool<T> : IObjectPool<T> where T : Component {

        public Stack<T> pooledObjects;
        public List<T> activeObjects;
		public GameObject objectToPool;
        public int CountInactive { get => pooledObjects.Count; }

        public goPool(GameObject objectToPool, int startingAmount) {
			this.objectToPool = objectToPool;
			pooledObjects = new Stack<T>();
			activeObjects = new List<T>();

			for (int i = 0;  i < startingAmount;  i++) {
				newItem(objectToPool);
			}
		}

		GameObject newItem(GameObject objectToPool) {
			// Copies are placed under the prefab's own parent and start inactive.
			GameObject obj = GameObject.Instantiate(objectToPool, objectToPool.transform.parent) as GameObject;
			obj.SetActive(false);
			pooledObjects.Push(obj.GetComponent<T>());
			return obj;
		}

		public T Get() {
			if (pooledObjects.Count != 0) {
				T returnedItem = pooledObjects.Pop();
				activeObjects.Add(returnedItem);
				return returnedItem;
			} else {
				// With the stack empty, a new copy goes straight to the active list and never
				// enters the stack first.
				T returnedItem = GameObject.Instantiate(objectToPool, objectToPool.transform.parent).GetComponent<T>();
				activeObjects.Add(returnedItem);
				return returnedItem;
			}

		}

        public PooledObject<T> Get(out T v)
        {
            v = Get();
            return new PooledObject<T>();          
        }

        public void Release(T element)
        {
            // Items not in the active list are ignored, so a second Release of the same item
            // cannot push it twice.
            if (activeObjects.Remove(element))
                pooledObjects.Push(element);
        }

        public void Clear() {
			// Reversing first leaves the earliest taken item on top: active a,b,c is pushed as
			// c,b,a, so the next Get returns a.
			activeObjects.Reverse();
			foreach(T obj in activeObjects) {
				pooledObjects.Push(obj);
			}
			activeObjects = new List<T>();
		}

		public void SetAllActiveAndInactive() {
			foreach(T obj in activeObjects) {
				obj.gameObject.SetActive(true);
			}
			foreach(T obj in pooledObjects) {
				obj.gameObject.SetActive(false);
			}
		}
	}

}
