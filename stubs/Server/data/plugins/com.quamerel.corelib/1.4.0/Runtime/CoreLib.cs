// Core Lib 1.4.0
