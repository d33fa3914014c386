// Core Lib 1.2.0
