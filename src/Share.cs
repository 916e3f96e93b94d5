/*
 * Hands out one Share object, made on the first read of getInstance and reused on every later
 * read.
 */
namespace BrateTor {
    class Share {
        private static Share instance;

        private Share() {
        }

        public static Share getInstance {
            get {
                if (instance == null) {
                    instance = new Share();
                }
                return instance;
            }
        }
    }
}
